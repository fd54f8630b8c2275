namespace Peldera.SourceResolver.UserManagement
{
    public interface IPermissionsManager
    {
        /// <summary>
        /// Applies read-write access to the indicated path
        /// for the user indicated in [userContext].
        /// </summary>
        void AssignExclusivePermissions(string path, IUserContext userContext);

        /// <summary>
        /// Sets the execute permission for the user's context.
        /// </summary>
        void MakeFileExecutable(string path, IUserContext userContext);
    }
}
