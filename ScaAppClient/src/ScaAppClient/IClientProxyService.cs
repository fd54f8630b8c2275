/*
 * Supplies a WebProxy for the client's outgoing HTTP connections.
 */
using System.Net;

namespace ScaAppClient
{
    public interface IClientProxyService
    {
        WebProxy GetClientProxy();
    }
}
