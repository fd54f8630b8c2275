using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor.Strategies
{
    public sealed class OsReleaseParser : AbstractParser
    {
        /// <summary>
        /// ID is anchored to line start so it does not match inside VERSION_ID; the version may be
        /// quoted or not.
        /// </summary>
        protected override Regex DistributionRegex => new(@"^ID=""?([^""\r\n]+)""?", RegexOptions.Multiline | RegexOptions.Compiled);
        protected override Regex VersionRegex => new(@"VERSION_ID=""?([^""\r\n]+)", RegexOptions.Compiled);

        protected override string TargetFile => "/etc/os-release";

        public OsReleaseParser(
            IFileSystem fileSystem,
            IExtendedLogger logger)
            : base(fileSystem, logger)
        {

        }
    }
}
