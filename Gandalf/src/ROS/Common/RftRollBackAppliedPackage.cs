/*
 * Plain enum, not flags, with explicit values 0 to 2; None is 0 and therefore the default.
 */
namespace Gandalf.ROS.Common
{
    public enum RftRollBackAppliedPackage
    {
        None = 0,
        Rollback = 1,
        Dispenser = 2,
    }
}
