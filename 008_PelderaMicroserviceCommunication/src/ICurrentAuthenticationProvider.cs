using System.Collections.Generic;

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

        /// <summary>
        /// The permission names; empty when there are none.
        /// </summary>
        IReadOnlyCollection<string> GetPermissions();

        /// <summary>
        /// The team names of the user; empty when there are none.
        /// </summary>
        IReadOnlyCollection<string> GetUserTeams();

        string GetUsername();

        /// <summary>
        /// The client that started the request; empty when not told.
        /// </summary>
        string GetRequestOrigin();
    }
}
