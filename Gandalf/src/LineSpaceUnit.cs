/*
 * Enumerates line spacing units and menu item accessory kinds, each with an explicit Default of
 * zero.
 */
namespace Gandalf
{
    public enum LineSpaceUnit
    {
        Default = 0,
        Points = 1,
        Lines = 2
    }

    public enum MenuItemAccessoryType
    {
        Default = 0,
        None = 1,
        NavigationArrow = 2
    }
}
