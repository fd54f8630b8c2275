namespace Peldera.MicroserviceCommunication
{
    /// <summary>
    /// Values of the <see cref="MicroserviceCommunicationHeaders.AuthenticationType"/> header.
    /// </summary>
    public static class AuthenticationTypes
    {
        /// <summary>
        /// A call made by a service on its own behalf.
        /// </summary>
        public const string Service = "service";

        /// <summary>
        /// A call made for a user; tenant and user id must come with it.
        /// </summary>
        public const string User = "user";
    }
}
