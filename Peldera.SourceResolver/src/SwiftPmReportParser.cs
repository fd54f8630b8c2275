/*
 * Parses the JSON written by swift package show-dependencies into the dependency resolution
 * service. ResolveReport strips progress lines, deserializes the report, marks each top-level
 * package as direct and walks it recursively with BuildTree; any error comes back wrapped in a
 * single exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using MoreLinq.Extensions;

namespace Peldera.SourceResolver
{
    public static class SwiftPmReportParser
    {
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();
        private static Regex rgx = new Regex("(?<=https://github.com/)(.*?)(?=\\.git|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static void ResolveReport(string swiftReport, IDependencyResolutionService dependencyResolutionService)
        {
            Logger.Debug("Start looking for dependencies");
            try
            {
                swiftReport = SwiftPmResolution.CleanContent(swiftReport);
                
                var swiftPmReportFile = JsonSerializer.Deserialize<SwiftPmReportFile>(swiftReport, new JsonSerializerOptions()
                {
                    IgnoreNullValues = true,
                    PropertyNameCaseInsensitive = true
                });

                // A JSON null deserializes to null and adds nothing; the root itself is never
                // added, and only its immediate dependencies are marked direct.
                swiftPmReportFile?.Dependencies.ForEach(dependency =>
                {
                    dependency.IsDirect = true;

                    BuildTree(dependency, dependencyResolutionService);
                });
            }
            catch (Exception e)
            {
                throw new Exception("Failed to resolve SwiftPm dependencies due to an unexpected error", e);
            }

            Logger.Debug("Finish looking for dependencies");
        }

        private static ResolvedDependencyV2 BuildTree(SwiftPmReportFile reportFile, IDependencyResolutionService dependencyResolutionService)
        {
            Logger.Debug("Looking for dependency" + reportFile.Name);

            // Each node gets a new Guid, so a package reached through two parents becomes two
            // separate records.
            var parent = ResolvedDependencyCreatorV2.CreateSwiftPm(Guid.NewGuid(), BuildName(reportFile.Url, reportFile.Name), reportFile.Version, isDevelopment: false, isDirect: reportFile.IsDirect, reportFile.Url);
            var childrenDependency = new List<ResolvedDependencyV2>();
            // Children are built first, so the service receives nodes bottom-up: every child is
            // added before its parent, which then links each child.
            foreach (var dependency in reportFile.Dependencies.EmptyIfNull())
            {
                var child = BuildTree(dependency, dependencyResolutionService);

                parent.Children.Add(new ChildDependencyId(child.Id.Name, child.Id.Version));

                childrenDependency.Add(child);
            }

            dependencyResolutionService.AddDependency(parent);

            childrenDependency.ForEach(x => dependencyResolutionService.AddChildDependency(parent, x));

            return parent;
        }

        private static string BuildName(string reportFileUrl, string reportFileName)
        {
            // The slash becomes a colon, so "owner/repo" becomes "owner:repo". A URL that is not
            // on GitHub (a local package) gives the package's name.
            var name = rgx.Match(reportFileUrl).Value.Replace("/", ":");
            return string.IsNullOrEmpty(name) ? reportFileName : name;
        }
    }
}
