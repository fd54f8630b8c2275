using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer.Strategies
{
    /// <summary>
    /// Reads the dpkg status file, where each entry has "Package:" and "Version:" fields.
    /// </summary>
    public sealed class DpkgResolver : AbstractResolver
    {
        protected override Regex PackageRegex => new (@"Package:\s(.+)", RegexOptions.Compiled);
        protected override Regex VersionRegex => new(@"Version:\s(.+)", RegexOptions.Compiled);

        protected override string StatusFile => "var/lib/dpkg/status";

        public DpkgResolver(
            IFileSystem fileSystem,
            IExtendedLogger logger)
            : base(fileSystem, logger)
        {
        }
    }
}
