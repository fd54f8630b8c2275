/*
 * Turns a Yarn v1 project directory into resolved dependency records. GetDependenciesById parses
 * the lock file into a map keyed by each entry's header. It then reads the root manifest and every
 * workspace manifest and turns their dependencies and devDependencies into "name@range" specs.
 * These specs flag the matching lock entries as direct or development. The flagged map feeds one
 * of two output paths: a V1 path that returns a flat list whose items carry child IDs, or a V2
 * path that pushes each entry and its child relations into an IDependencyResolutionService. Specs
 * are matched to lock entries by splitting header keys on ", " and comparing whole specs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Common;
using Peldera.Infra;
using Peldera.SourceResolver.Yarn;
using Microsoft.Extensions.Logging;
using ResolvedDependencyId = Peldera.SourceResolver.ResolvedDependencyId;

namespace Peldera.SourceResolver
{
    public sealed class YarnDependenciesProvider : IYarnDependenciesProvider
    {
        /// <summary>
        /// Supplies workspace manifest contents, which GetPackageKeys merges with the root
        /// manifest's specs.
        /// </summary>
        private readonly WorkspacesCollector _workspacesCollector;
        private readonly IJsonFileParser _jsonParser;
        private readonly IFileSystem _fileSystem;

        public YarnDependenciesProvider(
            IJsonFileParser jsonParser,
            IFileSystem fileSystem,
            WorkspacesCollector workspacesCollector)
        {
            _workspacesCollector = workspacesCollector;
            _jsonParser = jsonParser;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Returns one V1 record per lock entry whose header yields a package name, so entries
        /// whose first header spec has no '@' are dropped.
        /// </summary>
        public IEnumerable<ResolvedDependencyV1> ParseYarnLockFile(string dirPath)
        {
            var dependenciesById = GetDependenciesById(dirPath);

            return CreateDependencies(dependenciesById);
        }

        /// <summary>
        /// Uses the same parsing as the other overload, but the records go into the given service
        /// as V2 objects with parent-child relations instead of being returned.
        /// </summary>
        public void ParseYarnLockFile(IDependencyResolutionService dependencyResolutionService, string dirPath)
        {
            var dependenciesById = GetDependenciesById(dirPath);

            CreateDependencies(dependencyResolutionService, dependenciesById);
        }

        /// <summary>
        /// Parses the lock file and flags its entries; the returned map is keyed by the unquoted
        /// header, e.g. "lodash@^4.0.0, lodash@^4.17.0". The manifest text is read once and used
        /// both for the root DTO and for workspace discovery.
        /// </summary>
        private Dictionary<string, YarnPackageLockDependency> GetDependenciesById(string dirPath)
        {
            Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);

            var yarnLockFilePath = Path.Combine(dirPath, Peldera.Common.Yarn.LockFileName);
            var dependencies = YarnLockParser.ParseFile(yarnLockFilePath);

            var yarnManifestFilePath = Path.Combine(dirPath, Peldera.Common.Yarn.ManifestFileName);
            var yarnManifestFileContent = _fileSystem.ReadFile(yarnManifestFilePath);

            var originalPackageJson = _jsonParser.ParseString<PackageJsonDto>(yarnManifestFileContent);

            var workspacesFiles = _workspacesCollector.CollectWorkspacesFiles(dirPath, yarnManifestFileContent);

            var (dependencyPackages, devDependencyPackages) = GetPackageKeys(originalPackageJson, workspacesFiles);

            // Development specs count as direct too, so they are concatenated here and also passed
            // on their own to the development marking.
            MarkDirectPackages(dependencyPackages.Concat(devDependencyPackages), dependencies);
            MarkDevPackages(devDependencyPackages, dependencies);

            return dependencies;
        }

        /// <summary>
        /// Collects specs in sets, so a spec declared by several workspaces, or by both the root
        /// and a workspace, appears once. The root manifest must parse to a non-null DTO. Only the
        /// content of each workspace entry is parsed; its dictionary key is not used.
        /// </summary>
        private (IReadOnlyCollection<string> dependencyPackages, IReadOnlyCollection<string> devDependencyPackages) GetPackageKeys(
            PackageJsonDto? originalPackageJson,
            IDictionary<string, string?> workspacesFiles)
        {
            var dependencyPackages = new HashSet<string>();
            var devDependencyPackages = new HashSet<string>();

            dependencyPackages.UnionWith(ConvertToPackageKeys(originalPackageJson!.Dependencies));
            devDependencyPackages.UnionWith(ConvertToPackageKeys(originalPackageJson.DevDependencies));

            foreach (var (_, packageJsonContent) in workspacesFiles)
            {
                var packageJson = _jsonParser.ParseString<PackageJsonDto>(packageJsonContent);

                dependencyPackages.UnionWith(ConvertToPackageKeys(packageJson!.Dependencies));
                devDependencyPackages.UnionWith(ConvertToPackageKeys(packageJson.DevDependencies));
            }

            return (dependencyPackages, devDependencyPackages);
        }

        /// <summary>
        /// Builds "name@range" specs from a manifest section, e.g. {"lodash": "^4.17.0"} gives
        /// "lodash@^4.17.0", and a missing section gives none. The text must equal a lock header
        /// spec exactly, so a range written differently in the manifest and the lock finds no
        /// entry.
        /// </summary>
        private static IEnumerable<string> ConvertToPackageKeys(Dictionary<string, string>? dependencies)
        {
            return dependencies.EmptyIfNull()
                .Select(GeneratePackageKey)
                .ToList();
        }

        /// <summary>
        /// For each spec, scans all lock keys and flags the first key whose comma-separated specs
        /// include it exactly. Specs with no lock entry are ignored, and the cost grows with the
        /// number of specs times the number of entries.
        /// </summary>
        private static void MarkDirectPackages(IEnumerable<string> packageJsonDependency, IReadOnlyDictionary<string, YarnPackageLockDependency> dependencies)
        {
            foreach (var packageKey in packageJsonDependency)
            {
                var yarnPackageKey = dependencies.Keys
                    .Where(k => k.Split(", ").Contains(packageKey))
                    .FirstOrNone();

                if (yarnPackageKey.HasValue)
                {
                    dependencies[yarnPackageKey.Value].IsDirect = true;
                }
            }
        }

        /// <summary>
        /// Uses the same lookup as MarkDirectPackages but sets the development flag; it receives
        /// only dev specs.
        /// </summary>
        private static void MarkDevPackages(IEnumerable<string> packageJsonDependency, IReadOnlyDictionary<string, YarnPackageLockDependency> dependencies)
        {
            foreach (var packageKey in packageJsonDependency)
            {
                var yarnPackageKey = dependencies.Keys
                    .Where(k => k.Split(", ").Contains(packageKey))
                    .FirstOrNone();

                if (yarnPackageKey.HasValue)
                {
                    dependencies[yarnPackageKey.Value].IsDevelopment = true;
                }
            }
        }

        private static string GeneratePackageKey(KeyValuePair<string, string> package)
        {
            return $"{package.Key}@{package.Value}";
        }

        /// <summary>
        /// Walks every lock entry in dictionary order and collects the records that AddDependency
        /// builds.
        /// </summary>
        private static IReadOnlyCollection<ResolvedDependencyV1> CreateDependencies(
            Dictionary<string, YarnPackageLockDependency> yarnDependencies)
        {
            var extractedDependencies = new List<ResolvedDependencyV1>();

            foreach (var (yarnDependencyKey, yarnDependencyValue) in yarnDependencies)
            {
                AddDependency(yarnDependencies, extractedDependencies, yarnDependencyValue, yarnDependencyKey);
            }

            return extractedDependencies;
        }

        private static void AddDependency(
            IReadOnlyDictionary<string, YarnPackageLockDependency> lockDependencies,
            ICollection<ResolvedDependencyV1> extractedDependencies,
            YarnPackageLockDependency yarnDependencyValue,
            string yarnDependencyKey)
        {
            // An entry whose first header spec lacks an '@' produces no record.
            if (!TryGetNameFromKey(yarnDependencyKey, out var name))
            {
                return;
            }

            var repository = string.Empty;
            if (yarnDependencyValue.Resolved != null)
            {
                repository = yarnDependencyValue.Resolved.Split('#').First();
            }

            var dependencyContract = ResolvedDependencyCreatorV1.CreateYarn(
                yarnDependencyValue.NodeId,
                name,
                yarnDependencyValue.Version,
                yarnDependencyValue.IsDevelopment,
                yarnDependencyValue.IsDirect,
                repository);

            extractedDependencies.Add(dependencyContract);

            // Children are recorded by ID only; each child entry gets its own record when the
            // outer loop reaches it.
            AddChildDependencies(yarnDependencyValue.AllDependencies, dependencyContract, lockDependencies);
        }

        /// <summary>
        /// Maps each "name@range" child spec to the first lock key containing it and adds an ID
        /// built from that entry's NodeId, name and version. Because of this, each child ID shares
        /// the NodeId of the child's own record. Specs missing from the lock, or whose key yields
        /// no name, are skipped.
        /// </summary>
        private static void AddChildDependencies(
            IEnumerable<string> childDependencies,
            ResolvedDependencyV1 yarnResolvedDependency,
            IReadOnlyDictionary<string, YarnPackageLockDependency> lockDependencies)
        {
            foreach (var child in childDependencies.EmptyIfNull())
            {
                var childKey = lockDependencies
                    .Keys
                    .FirstOrDefault(k => k
                        .Split(", ").Contains(child));

                if (childKey == null || !TryGetNameFromKey(childKey, out var name))
                {
                    continue;
                }

                var yarnPackageLockDependency = lockDependencies[childKey];

                var childId = new ResolvedDependencyId(yarnPackageLockDependency.NodeId, name, yarnPackageLockDependency.Version);

                yarnResolvedDependency.AddChild(childId);
            }
        }

        /// <summary>
        /// V2 counterpart of the list-building CreateDependencies: each lock entry is handed to the
        /// service in dictionary order.
        /// </summary>
        private static void CreateDependencies(IDependencyResolutionService dependencyResolutionService, Dictionary<string, YarnPackageLockDependency> lockDependencies)
        {
            foreach (var (yarnDependencyKey, yarnDependencyValue) in lockDependencies)
            {
                AddDependency(lockDependencies, dependencyResolutionService, yarnDependencyValue, yarnDependencyKey);
            }
        }

        private static void AddDependency(
            IReadOnlyDictionary<string, YarnPackageLockDependency> lockDependencies,
            IDependencyResolutionService dependencyResolutionService,
            YarnPackageLockDependency yarnDependencyValue,
            string yarnDependencyKey)
        {
            if (!TryGetNameFromKey(yarnDependencyKey, out var name))
            {
                return;
            }

            var repository = string.Empty;
            if (yarnDependencyValue.Resolved != null)
            {
                repository = yarnDependencyValue.Resolved.Split('#').First();
            }

            var dependencyContract = ResolvedDependencyCreatorV2.CreateYarn(
                yarnDependencyValue.NodeId,
                name,
                yarnDependencyValue.Version,
                yarnDependencyValue.IsDevelopment,
                yarnDependencyValue.IsDirect,
                repository);

            // Builds the child objects and fills dependencyContract.Children before the parent is
            // given to the service.
            var dependencyRelations = AddChildDependencies(
                dependencyContract,
                yarnDependencyValue.AllDependencies,
                lockDependencies);

            dependencyResolutionService.AddDependency(dependencyContract);

            // EmptyIfNull covers a null result from AddChildDependencies; in that case no
            // relations are added.
            foreach (var dependency in dependencyRelations.EmptyIfNull())
            {
                dependencyResolutionService.AddChildDependency(dependencyContract, dependency);
            }
        }

        /// <summary>
        /// Unlike the V1 path, builds a separate V2 object for each child from that child's own
        /// lock entry (NodeId, version, flags and repository) and adds a name-and-version
        /// ChildDependencyId to the parent. The caller then pairs the parent with each of these
        /// objects in the service.
        /// </summary>
        private static IEnumerable<ResolvedDependencyV2> AddChildDependencies(
            ResolvedDependencyV2 parent,
            IEnumerable<string> valueDependencies,
            IReadOnlyDictionary<string, YarnPackageLockDependency> lockDependencies)
        {
            var extractedDependencies = new List<ResolvedDependencyV2>();

            foreach (var child in valueDependencies.EmptyIfNull())
            {
                var childKey = lockDependencies
                    .Keys
                    .FirstOrDefault(k => k.Split(", ").Contains(child));

                if (childKey == null)
                {
                    continue;
                }

                var yarnPackageLockDependency = lockDependencies[childKey];

                if(!TryGetNameFromKey(childKey, out var name))
                {
                    return null;
                }

                var repository = string.Empty;

                if (yarnPackageLockDependency.Resolved != null)
                {
                    repository = yarnPackageLockDependency.Resolved.Split('#').First();
                }

                var childDependency = ResolvedDependencyCreatorV2.CreateYarn(
                    yarnPackageLockDependency.NodeId,
                    name,
                    yarnPackageLockDependency.Version,
                    yarnPackageLockDependency.IsDevelopment,
                    yarnPackageLockDependency.IsDirect,
                    repository);
                extractedDependencies.Add(childDependency);

                parent.Children.Add(new ChildDependencyId(
                    name,
                    yarnPackageLockDependency.Version));
            }

            return extractedDependencies;
        }

        private static bool TryGetNameFromKey(string yarnDependencyKey, out string name)
        {
            var matchResult = System.Text.RegularExpressions.Regex.Match(
                yarnDependencyKey.Split(", ").First(),
                // @ may be first character in package name
                "(?<package>.*)@(?<version>.*)",
                System.Text.RegularExpressions.RegexOptions.Compiled);

            name = matchResult.Groups["package"].Value;

            return matchResult.Success;
        }
    }
}
