namespace Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos
{
    /// <summary>
    /// Represents a system package (the ones installed in the docker image via yum, rpm, apt-get, apk etc)
    /// </summary>
    public sealed class SystemPackageDto
    {
        public string Package { get; }

        public string Version { get; }

        public SystemPackageDto(string package, string version)
        {
            Package = package;
            Version = version;
        }

        public override string ToString() => Package + "@" + Version;
    }
}
