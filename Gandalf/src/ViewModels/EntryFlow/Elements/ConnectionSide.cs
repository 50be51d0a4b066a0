/*
 * Two sides, Left 0 and Right 1; Left is therefore the default.
 */
namespace Gandalf.ViewModels.EntryFlow.Elements
{
    public enum ConnectionSide
    {
        Left,
        Right
    }
}
