/*
 * Permission manager whose two operations do nothing, so every path keeps the permissions it
 * already has.
 */
namespace Peldera.SourceResolver.UserManagement
{
    public sealed class DefaultPermissionsManager : IPermissionsManager
    {
        public void AssignExclusivePermissions(string path, IUserContext userContext)
        {
        }

        public void MakeFileExecutable(string path, IUserContext userContext)
        {
        }
    }
}
