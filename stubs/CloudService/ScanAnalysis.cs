// Stand-in for the risk-analysis cloud service that the program's cloud client (ScaAppClient) talks to,
// written for this project. This file: what a scan does with the uploaded zip — read the serialised
// SourceResolverResult in .cxsca-results.json (resolution results in the V1 or V2 shape) and build the
// risk report from it and the data files.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace CloudService
{
    public sealed class ScanFailedException : Exception
    {
        public ScanFailedException(string message) : base(message)
        {
        }
    }

    public static class ScanAnalysis
    {
        public const string ResultsEntry = ".cxsca-results.json";
        public const string SastEntry = ".cxsca-sast-results.json";

        /// <summary>DependencyResolverStatus by number, for a result written with numeric enums.</summary>
        private static readonly string[] StatusNames =
        {
            "PipNotAvailable", "NugetNotAvailable", "MavenNotAvailable", "GradleNotAvailable", "BowerNotAvailable",
            "NpmNotAvailable", "ComposerNotAvailable", "SbtNotAvailable", "PartialResults", "FullResults",
            "FailedToResolve", "ShouldNotBeResolved", "UserExcluded", "PrivateArtifactoryInaccessible",
            "PrerequisiteFailed", "LernaNotAvailable", "YarnNotAvailable", "GradlePropertiesFileMissing",
            "IvyNotAvailable", "SwiftPmNotAvailable", "CocoaPodsNotAvailable", "GoModulesNotAvailable"
        };

        /// <summary>Takes the two entries out of the uploaded zip; a missing or unreadable zip fails the scan.</summary>
        public static (byte[] results, byte[] sast) Unzip(byte[] zip)
        {
            if (zip == null || zip.Length == 0)
            {
                throw new ScanFailedException("Nothing was uploaded to the upload link");
            }

            try
            {
                using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
                byte[] Read(string name)
                {
                    var entry = archive.Entries.FirstOrDefault(_ => _.FullName == name);
                    if (entry == null)
                    {
                        return null;
                    }

                    using var stream = entry.Open();
                    using var copy = new MemoryStream();
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }

                var results = Read(ResultsEntry) ?? throw new ScanFailedException($"The uploaded zip holds no {ResultsEntry}");
                return (results, Read(SastEntry));
            }
            catch (InvalidDataException e)
            {
                throw new ScanFailedException($"The upload is not a readable zip: {e.Message}");
            }
        }

        public static RiskReport Analyse(Guid scanId, string projectName, byte[] resultsJson, Dictionary<string, List<string>> vulnerabilities, Dictionary<string, string> licenses)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(resultsJson);
            }
            catch (JsonException e)
            {
                throw new ScanFailedException($"{ResultsEntry} is not valid JSON: {e.Message}");
            }

            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new ScanFailedException($"{ResultsEntry} does not hold a resolver result object");
                }

                var packages = new Dictionary<string, PackageRecord>(StringComparer.Ordinal);
                var warnings = new List<WarningRecord>();
                var results = Get(document.RootElement, "DependencyResolutionResults");
                if (results is { ValueKind: JsonValueKind.Array } resultArray)
                {
                    foreach (var result in resultArray.EnumerateArray().Where(_ => _.ValueKind == JsonValueKind.Object))
                    {
                        ReadResolutionResult(result, packages, warnings);
                    }
                }
                else if (results is { ValueKind: not JsonValueKind.Null })
                {
                    throw new ScanFailedException("DependencyResolutionResults is not a list");
                }

                foreach (var package in packages.Values)
                {
                    var key = $"{package.Name}@{package.Version}";
                    package.Severities = vulnerabilities.TryGetValue(key, out var severities) ? severities : new List<string>();
                    package.License = licenses.TryGetValue(key, out var license) || licenses.TryGetValue(package.Name, out license) ? license : "Unknown";
                }

                return new RiskReport
                {
                    Id = Guid.NewGuid(),
                    ScanId = scanId,
                    ProjectName = projectName,
                    CreatedOn = DateTimeOffset.UtcNow,
                    Packages = packages.Values.OrderBy(_ => _.Name, StringComparer.Ordinal).ThenBy(_ => _.Version, StringComparer.Ordinal).ToList(),
                    Warnings = warnings
                };
            }
        }

        private static void ReadResolutionResult(JsonElement result, Dictionary<string, PackageRecord> packages, List<WarningRecord> warnings)
        {
            var manifest = Text(Get(result, "PackageManagerFile"));
            var moduleType = EnumText(Get(result, "ResolvingModuleType"), null);
            var status = EnumText(Get(result, "DependencyResolverStatus"), StatusNames);
            if (status != "FullResults" && status != "PartialResults")
            {
                warnings.Add(new WarningRecord(status ?? "Unknown", new List<string> { manifest }));
            }

            // V1 and V2 both list Dependencies of {Id {Name, Version, NodeId}, IsDirect, IsDevelopment, ...};
            // V2 adds DependenciesPath, which the summary does not need.
            if (Get(result, "Dependencies") is not { ValueKind: JsonValueKind.Array } dependencies)
            {
                return;
            }

            foreach (var dependency in dependencies.EnumerateArray().Where(_ => _.ValueKind == JsonValueKind.Object))
            {
                var id = Get(dependency, "Id");
                var name = id is { ValueKind: JsonValueKind.Object } ? Text(Get(id.Value, "Name")) : null;
                var version = id is { ValueKind: JsonValueKind.Object } ? Text(Get(id.Value, "Version")) : null;
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(version))
                {
                    continue;
                }

                var key = $"{name}@{version}";
                if (!packages.TryGetValue(key, out var package))
                {
                    package = new PackageRecord { Name = name, Version = version, IsDevelopment = true };
                    packages[key] = package;
                }

                package.IsDirect |= Get(dependency, "IsDirect") is { ValueKind: JsonValueKind.True };
                // A package counts as development only when every occurrence says so.
                package.IsDevelopment &= Get(dependency, "IsDevelopment") is { ValueKind: JsonValueKind.True };
                var type = EnumText(Get(dependency, "ResolvingModuleType"), null) ?? moduleType;
                if (type != null)
                {
                    package.ResolvingModuleTypes.Add(type);
                }

                if (!string.IsNullOrEmpty(manifest))
                {
                    package.PackageManagerFiles.Add(manifest);
                }
            }
        }

        /// <summary>A property by name in any letter case (the client writes PascalCase).</summary>
        private static JsonElement? Get(JsonElement element, string name)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }

            return null;
        }

        private static string Text(JsonElement? element)
        {
            return element switch
            {
                { ValueKind: JsonValueKind.String } e => e.GetString(),
                { ValueKind: JsonValueKind.Number } e => e.GetRawText(),
                _ => null
            };
        }

        private static string EnumText(JsonElement? element, string[] names)
        {
            if (element is { ValueKind: JsonValueKind.Number } number && names != null && number.TryGetInt32(out var index) && index >= 0 && index < names.Length)
            {
                return names[index];
            }

            return Text(element);
        }
    }
}
