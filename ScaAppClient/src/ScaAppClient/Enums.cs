/*
 * Scan status codes and the sources a scan can start from.
 */
namespace ScaAppClient
{
    public enum ScanStatusCode
    {
        Failed,
        Done,
        Scanning,
    }

    public enum ScanOrigin
    {
        Zip,
        Github,
        Cli,
    }
}
