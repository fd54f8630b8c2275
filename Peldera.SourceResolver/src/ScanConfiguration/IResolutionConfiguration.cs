using Peldera.Infra;

namespace Peldera.SourceResolver.ScanConfiguration
{
    public interface IResolutionConfiguration
    {
        /// <summary>
        /// Defaults to false, which leaves package manager proxies enabled.
        /// </summary>
        [ConfigurationOptions(
            AllowDefault = true,
            DefaultValue = false)]
        bool DisablePackageManagersProxy { get; }

        /// <summary>
        /// The default is an empty string.
        /// </summary>
        [ConfigurationOptions(
            AllowDefault = true,
            DefaultValue = "")]
        string ExtractArchives { get; set; }

        /// <summary>
        /// The default depth is 1.
        /// </summary>
        [ConfigurationOptions(
            AllowDefault = true,
            DefaultValue = 1)]
        int ExtractDepth { get; set; }

        /// <summary>
        /// The GitHub API that Carthage packages are looked up in; the default is the public API.
        /// </summary>
        [ConfigurationOptions(
            AllowDefault = true,
            DefaultValue = "https://api.github.com/")]
        string GithubApiUrl { get; }

        /// <summary>
        /// The address of the image registry and its token service; empty, the default, means Docker Hub.
        /// </summary>
        [ConfigurationOptions(
            AllowDefault = true,
            DefaultValue = "")]
        string DockerRegistryUrl { get; }
    }
}
