using System;

namespace Gandalf
{
    /// <summary>
    /// Thrown when a favourite is added while the list already holds the maximum number.
    /// </summary>
    public class MaxNumberOfFavoritesException : Exception
    {
        public MaxNumberOfFavoritesException(string message) : base(message)
        {
        }
    }
}
