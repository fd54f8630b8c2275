namespace Peldera.SourceResolver.UserManagement
{
    /// <summary>
    /// A tenant who requests a scan could have specific requirements for handling its projects.
    /// This includes following a specific set of rules
    /// when it comes to executing throughout the scan pipeline.
    /// User context deals with this kind of concerns.
    /// Apart from determining such rules - the tenant, the ScanArguments,
    /// and in the future - other elements - are taken into account
    /// to determine a user context and assign it to the scan.
    /// Said user context is a component with access to the system
    /// according to some situation-specific restrictions.
    /// </summary>
    public interface IUserContextsManager
    {
        /// <summary>
        /// The choice depends on both the tenant and the scan arguments.
        /// </summary>
        IUserContext GetUserContext(string tenantId, IScanArguments scanArguments);
    }
}
