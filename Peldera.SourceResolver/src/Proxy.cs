/*
 * Holds one proxy's host, port, user and password; the port is kept as a string.
 */
namespace Peldera.SourceResolver
{
    public sealed class Proxy
    {
        public string Host { get; set; }

        public string Port { get; set; }

        public string User { get; set; }

        public string Password { get; set; }
    }
}
