namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Names of the environment variables that supply SAST settings a request leaves empty. An empty
    /// name means the setting is not read from the environment.
    /// </summary>
    public interface ISastEnvironmentVariableNames
    {
        string SastServerUrlKeyName { get; }

        string SastServerUserKeyName { get; }

        /// <summary>
        /// Read, like <see cref="SastProjectNameKeyName"/>, only when the request names no project at
        /// all.
        /// </summary>
        string SastProjectIdKeyName { get; }

        string SastProjectNameKeyName { get; }

        /// <summary>
        /// Read, like <see cref="SastCredentialsValueKeyName"/>, only when the request carries no
        /// credential value.
        /// </summary>
        string SastCredentialsTypeKeyName { get; }

        string SastCredentialsValueKeyName { get; }
    }
}
