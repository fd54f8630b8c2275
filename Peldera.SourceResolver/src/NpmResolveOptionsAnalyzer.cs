/*
 * Decides, for each package.json in a scanned file list, how it should be resolved: whether to
 * install dependencies, whether it is a Lerna project with hoisting, and whether to hand it to the
 * Yarn resolver. Manifests are taken shortest path first from a work list. A hoisted Lerna root or
 * a Yarn workspaces root removes the manifests in and below its directory from that list and
 * records them as ignored, because the root's combined manifest covers them. Yarn selection looks
 * at sibling lock and configuration files in the same file list, and reads the manifest from disk
 * to find a workspaces key. A manifest that is not valid JSON is logged and skipped, and the
 * others are still processed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.Exceptions;
using Newtonsoft.Json;

namespace Peldera.SourceResolver
{
    public sealed class NpmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();
        private const string LernaJsonFileName = "lerna.json";
        /// <summary>
        /// Handed back as the DependencyResolver for manifests chosen for Yarn; manifests not
        /// chosen for Yarn get null instead.
        /// </summary>
        private readonly YarnDependencyResolver _yarnDependencyResolver;
        private readonly IConfigurationFileProvider _configurationFileProvider;
        private readonly INpmService _npmService;

        public NpmResolveOptionsAnalyzer(INpmService npmService, YarnDependencyResolver yarnDependencyResolver, IConfigurationFileProvider configurationFileProvider)
        {
            _npmService = npmService;
            _yarnDependencyResolver = yarnDependencyResolver;
            _configurationFileProvider = configurationFileProvider;
        }

        /// <summary>
        /// Builds one ResolvingConfiguration per kept manifest, keyed by its relative path, and
        /// lists monorepo children in IgnoreFiles; the same configuration file path from the
        /// provider goes into every NpmResolveOptions.
        /// </summary>
        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory, ScanArguments clientScanArguments)
        {
            var result = new DependencyResolutionConfiguration();

            var configFile = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, Npm.ConfigurationFileName);

            // A subdirectory path is always longer than its parent's, so web/package.json comes
            // before web/app/package.json and a monorepo root is handled before its children and
            // can drop them.
            var packageJsonPaths = relativeFilePaths
                .Where(path => Path.GetFileName(path).ToLower().EqualsIgnoreCase(Npm.ManifestFileName))
                .OrderBy(e => e.Length)
                .ToList();

            // Declared outside the loop so the catch block can remove the manifest that failed.
            var currentPackageJson = string.Empty;
            // Each pass removes at least the current manifest, either normally or in the catch, so
            // the loop ends once every manifest is configured, ignored or skipped; exceptions
            // other than InvalidFileException leave the method.
            while (packageJsonPaths.Any())
            {
                try
                {
                    currentPackageJson = packageJsonPaths.First();
                    var relativeDirectory = Path.GetDirectoryName(currentPackageJson);
                    var directory = Path.Combine(baseDirectory, Path.GetDirectoryName(currentPackageJson) ?? string.Empty);
                    // For a manifest at the scan root GetDirectoryName gives an empty string, so
                    // lerna.json is then looked for as a bare file name at the root.
                    var potentialLernaConfigPath = Path.Combine(Path.GetDirectoryName(currentPackageJson) ?? string.Empty, LernaJsonFileName);

                    // Dependencies are installed only for full scans, and only when the npm
                    // service reports false for the package-lock setting in that directory.
                    var installDependencies = !clientScanArguments.ShouldResolvePartialResults && !_npmService.GetPackageLockConfigValue(directory);
                    // Lerna is detected only from the file list, by a lerna.json beside the
                    // manifest; the disk is not checked.
                    var isLerna = relativeFilePaths.Any(e => potentialLernaConfigPath.EqualsIgnoreCase(e));
                    var lernaHoist = isLerna && clientScanArguments.ShouldUseHoistFlagWhenUseLerna;

                    // Can throw InvalidFileException when the manifest on disk is not valid JSON;
                    // this happens before the Add below, so a broken manifest gets no
                    // configuration entry.
                    var (shouldUseYarn, isYarnWorkspaceRoot) = ShouldUseYarnDependencyResolver(relativeFilePaths, relativeDirectory, Path.Combine(baseDirectory, currentPackageJson));
                    result.FileResolveConfigurations.Add(
                        currentPackageJson,
                        new ResolvingConfiguration
                        {
                            ResolveOptions = new NpmResolveOptions(installDependencies, isLerna, lernaHoist, configFile),
                            DependencyResolver = shouldUseYarn ? _yarnDependencyResolver : null
                        });

                    packageJsonPaths.Remove(currentPackageJson);

                    // monorepo project does not need to resolve the children, we will resolve their combined manifest
                    if ((isLerna && clientScanArguments.ShouldUseHoistFlagWhenUseLerna) || isYarnWorkspaceRoot)
                    {
                        // Only manifests still in the work list are considered; for a root in web,
                        // web/app/package.json is recorded as ignored and removed so it is never
                        // configured on its own.
                        var childrenFileToIgnore = packageJsonPaths
                            .Where(e => !e.EqualsIgnoreCase(currentPackageJson))
                            .Where(e => PathUtil.IsSameOrSubDirectory(Path.GetDirectoryName(e) ?? string.Empty, Path.GetDirectoryName(currentPackageJson) ?? string.Empty))
                            .ToList();

                        result.IgnoreFiles.AddRange(childrenFileToIgnore);
                        foreach (var ignoredFile in childrenFileToIgnore)
                        {
                            packageJsonPaths.Remove(ignoredFile);
                        }
                    }
                }
                catch (InvalidFileException ex)
                {
                    // Removing here keeps the loop from retrying the same broken manifest.
                    packageJsonPaths.Remove(currentPackageJson);
                    Logger.Warning(ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Yarn is chosen when the manifest's directory has the Yarn lock or Yarn configuration
        /// file, or the manifest declares workspaces, but not when an npm lock or shrinkwrap file
        /// sits beside it; a Yarn lock plus an npm lock gives false. The second value reports
        /// workspaces regardless of lock files, so a workspaces root beside an npm lock still has
        /// its children ignored without getting the Yarn resolver.
        /// </summary>
        private (bool shouldUseYarnResolver, bool isYarnWorkSpacesRootProject) ShouldUseYarnDependencyResolver(IReadOnlyCollection<string> relativeFilePaths, string relativeDirectory, string basePackageJsonPath)
        {
            var hasYarnLock = FileExitsInSameRelativeDirectoryInList(relativeFilePaths, relativeDirectory, Common.Yarn.LockFileName);
            var hasYarnConfiguration = FileExitsInSameRelativeDirectoryInList(relativeFilePaths, relativeDirectory, Common.Yarn.ConfigurationFileName);
            var hasNpmLock = FileExitsInSameRelativeDirectoryInList(relativeFilePaths, relativeDirectory, Npm.LockFileName);
            var hasNpmShrinkwrap = FileExitsInSameRelativeDirectoryInList(relativeFilePaths, relativeDirectory, Npm.ShrinkwrapFileName);

            var isYarnWorkspaceProject = IsYarnWorkspacesProject(basePackageJsonPath);

            return ((hasYarnLock || hasYarnConfiguration || isYarnWorkspaceProject) && !hasNpmLock && !hasNpmShrinkwrap, isYarnWorkspaceProject);
        }

        /// <summary>
        /// Reads the manifest from disk, not from the file list, and treats a missing file as not a
        /// workspaces project. The text is lowercased before parsing, so a key spelled Workspaces
        /// also matches, and an empty workspaces array still counts. Invalid JSON becomes an
        /// InvalidFileException, which the caller's loop catches to skip that manifest.
        /// </summary>
        private bool IsYarnWorkspacesProject(string packageJsonPath)
        {
            if (!File.Exists(packageJsonPath))
            {
                return false;
            }

            try
            {
                dynamic json = JsonConvert.DeserializeObject(File.ReadAllText(packageJsonPath).ToLower());
                var workSpaceNode = json.SelectToken("workspaces");

                return workSpaceNode != null;
            }
            catch (JsonException ex)
            {
                throw new InvalidFileException(
                    $"File {packageJsonPath} is not a valid Json",
                    ResolvingModuleType.Npm,
                    string.Empty,
                    $"File {packageJsonPath} could not be deserialized as a dynamic json",
                    ex.ToString());
            }

        }

        /// <summary>
        /// Both file name and directory must match ignoring case, so only a file directly beside
        /// the manifest counts, not one in a subfolder.
        /// </summary>
        private bool FileExitsInSameRelativeDirectoryInList(IReadOnlyCollection<string> relativeFilePaths, string relativeDirectory, string fileName)
        {
            return relativeFilePaths.Any(e => Path.GetFileName(e).EqualsIgnoreCase(fileName) && Path.GetDirectoryName(e).EqualsIgnoreCase(relativeDirectory));
        }
    }
}
