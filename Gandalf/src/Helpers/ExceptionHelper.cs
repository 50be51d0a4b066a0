/*
 * Runs a delegate and discards any exception it throws, so the caller always continues normally.
 */
using System;

namespace Gandalf.Helpers
{
    public static class ExceptionHelper
    {
        public static void CatchAll(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
                // Swallow all
            }
        }
    }
}
