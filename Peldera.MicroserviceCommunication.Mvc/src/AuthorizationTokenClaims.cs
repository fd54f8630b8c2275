namespace Peldera.MicroserviceCommunication.Mvc
{
    /// <summary>
    /// Names of the bearer-token claims that identify the caller. A claim given more than once
    /// (an array in the token) is read as one comma-separated value.
    /// </summary>
    public static class AuthorizationTokenClaims
    {
        public const string TenantId = "tenant_id";

        /// <summary>
        /// The token's subject.
        /// </summary>
        public const string UserId = "sub";

        public const string Username = "preferred_username";

        public const string Permissions = "permissions";

        public const string Teams = "teams";
    }
}
