/*
 * Permission manager that always reports location permission as granted and its request as not
 * disabled, so requesting and updating permissions have nothing to do.
 */
namespace Gandalf.Classes
{
    public class EmptyPermissionManager : IPermissionManager
    {
        public bool LocationPermissionIsGranted => true;
        public bool LocationPermissionRequestIsDisabled => false;

        

        public void RequestLocationPermissions(object activity)
        {
            // do nothing
        }

        public void UpdatePermissionParameters(object activity)
        {
            // do nothing
        }
    }
}
