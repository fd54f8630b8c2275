namespace Peldera.MicroserviceCommunication.Mvc
{
    /// <summary>
    /// Tells who the current request is made by, from its bearer token or its service headers.
    /// </summary>
    public interface ICurrentAuthenticationProvider
    {
        /// <summary>
        /// One of <see cref="AuthenticationTypes"/>, or the raw header value when it is another.
        /// </summary>
        string GetAuthenticationType();

        string GetTenantId();

        string GetUserId();
    }
}
