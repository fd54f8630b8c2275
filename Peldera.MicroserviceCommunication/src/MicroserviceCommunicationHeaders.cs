namespace Peldera.MicroserviceCommunication
{
    /// <summary>
    /// Names of the headers that services exchange. They are lower case, as HTTP/2 sends every
    /// name, so that case-sensitive lookups of received headers match.
    /// </summary>
    public static class MicroserviceCommunicationHeaders
    {
        /// <summary>
        /// Correlates every call made for one incoming request.
        /// </summary>
        public const string RequestId = "cxrequestid";

        /// <summary>
        /// The client that started the request, e.g. "Sca Resolver 1.2.3".
        /// </summary>
        public const string RequestOrigin = "cxorigin";

        /// <summary>
        /// One of <see cref="AuthenticationTypes"/>.
        /// </summary>
        public const string AuthenticationType = "cxauthenticationtype";

        public const string TenantId = "cxtenantid";

        public const string UserId = "cxuserid";

        /// <summary>
        /// Comma-separated permission names.
        /// </summary>
        public const string Permissions = "cxpermissions";

        public const string Username = "cxusername";

        /// <summary>
        /// Comma-separated team names.
        /// </summary>
        public const string Teams = "cxteams";

        public const string AccountType = "cxaccounttype";

        public const string Platform = "cxplatform";

        public const string LicenseExpirationDate = "cxlicenseexpirationdate";
    }
}
