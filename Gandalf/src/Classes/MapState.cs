/*
 * Enumerates two map display modes, plain map and satellite.
 */
namespace Gandalf.Classes
{
    public enum MapState
    {
        Map = 0,
        Satellite = 1
    }
}
