/*
 * Reads the apk database at lib/apk/db/installed. The text after "P:" on a line is the package
 * name and the text after "V:" is the version. AbstractResolver pairs each name with the first
 * "V:" that follows it before the next "P:".
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer.Strategies
{
    public sealed class AlpineResolver : AbstractResolver
    {
        protected override Regex PackageRegex => new  (@"P:(.+)", RegexOptions.Compiled);
        protected override Regex VersionRegex =>  new (@"V:(.+)", RegexOptions.Compiled);

        protected override string StatusFile => "lib/apk/db/installed";

        public AlpineResolver(
            IFileSystem fileSystem,
            IExtendedLogger logger)
            : base(fileSystem, logger)
        { }
    }
}
