/*
 * Reads /etc/lsb-release, taking the name from the DISTRIB_ID line and the version from the
 * DISTRIB_RELEASE line. For example, "DISTRIB_ID=Ubuntu" and "DISTRIB_RELEASE=20.04" yield Ubuntu
 * and 20.04. Because "." excludes newlines, each capture stops at its line end.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor.Strategies
{
    public sealed class LsbReleaseParser : AbstractParser
    {
        protected override Regex DistributionRegex => new(@"DISTRIB_ID=(.+)", RegexOptions.Compiled);
        protected override Regex VersionRegex =>  new (@"DISTRIB_RELEASE=(.+)", RegexOptions.Compiled);

        protected override string TargetFile => "/etc/lsb-release";

        public LsbReleaseParser(
            IFileSystem fileSystem,
            IExtendedLogger logger)
            : base(fileSystem, logger)
        {
        }
    }
}
