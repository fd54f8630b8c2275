/*
 * Holds the SAST user, password, server and project settings that Program copies from the options
 * into both cloud scan executor calls.
 */
namespace ScaResolver
{
    public class SastScanArguments
    {
        public string SastUserName { get; set; }
        public string SastPassword { get; set; }
        public string SastProjectId { get; set; }
        public string SastProjectName { get; set; }
        public string SastServer { get; set; }
    }
}
