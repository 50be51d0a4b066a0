/*
 * Supplies the default scan filter, which accepts every device passed in.
 */
using BLE;

namespace Gandalf.Services
{
    public static class DefaultGNFilter
    {
        private const string FilterValue = "GN";

        public static bool Filter(IBLEDevice device)
        {
            return true;
        }
    }
}
