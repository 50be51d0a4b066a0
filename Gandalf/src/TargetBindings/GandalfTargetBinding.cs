/*
 * Declares an empty public class with no members.
 */
namespace Gandalf.TargetBindings
{
    public class GandalfTargetBinding
    {

    }
}
