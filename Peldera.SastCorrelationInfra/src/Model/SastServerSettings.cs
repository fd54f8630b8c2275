namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// Where the SAST results of a project are read from: the server, the login and the project (by
    /// id, or else by name). The scan path names the source folder the results are correlated with.
    /// </summary>
    public sealed class SastServerSettings
    {
        public SastServerSettings(string serverUrl, string userName, SastServerAuthenticationDetails authenticationDetails,
            string scanPath, string projectId, string projectName)
        {
            ServerUrl = serverUrl;
            UserName = userName;
            AuthenticationDetails = authenticationDetails;
            ScanPath = scanPath;
            ProjectId = projectId;
            ProjectName = projectName;
        }

        public string ServerUrl { get; }

        public string UserName { get; }

        public SastServerAuthenticationDetails AuthenticationDetails { get; }

        public string ScanPath { get; }

        /// <summary>
        /// When set, the project is looked up by this id and <see cref="ProjectName"/> is not used
        /// for the look-up.
        /// </summary>
        public string ProjectId { get; }

        public string ProjectName { get; }
    }
}
