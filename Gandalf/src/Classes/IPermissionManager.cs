/*
 * Declares location permission queries and requests that take the platform activity as an untyped
 * object, plus a permission enumeration.
 */
namespace Gandalf.Classes
{
    public interface IPermissionManager
    {
        bool LocationPermissionIsGranted { get; }
        bool LocationPermissionRequestIsDisabled { get; }
        void RequestLocationPermissions(object activity);
        void UpdatePermissionParameters(object activity);
    }

    public enum PermissionEnum
    {
        Location = 1
    }
}
