/*
 * Resolves the npm dependencies of one package.json into resolved dependency records, with a
 * status telling whether the results are full, partial or failed. First it checks the
 * prerequisites. Then it edits the folder's .npmrc for the run, by dropping unset
 * environment-variable lines and writing proxy settings. It generates a lock file or installs when
 * none exists, lists the tree through an npm service and flattens it so that each package name and
 * version appears once. ResolveDependencies builds a V1 result directly, while
 * ResolveDependenciesNewTree accumulates into the shared dependency resolution service, which must
 * be reset first and ended last. A FailedToResolve run can be retried with a fallback npm service,
 * and the .npmrc contents read before the edits are written back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Common = Peldera.Common;
using Exceptions = Peldera.SourceResolver.Exceptions;
using LogManager = Peldera.Logging.Logger.LogManager;
using Model = Peldera.SourceResolver.Model;
using OperatingSystem = Peldera.CommandLineExecution.Utilities.OperatingSystem;
using Pipeline = Peldera.SourceResolver.Pipeline;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// This resolver is responsible to resolve all the dependencies from the file package.json and .NPM
    /// </summary>
    public sealed class NpmDependencyResolver : IDependencyResolver, IDependencyResolutionConfiguration
    {
        /// <summary>
        /// Primary npm service. Besides the first resolution attempt, the prerequisite check, the
        /// .npmrc environment probe and any tree listing requested without a ready tree go through
        /// it, even during a fallback run.
        /// </summary>
        private readonly INpmService _npmService;
        private readonly IScanArguments _scanArguments;
        private readonly ILernaService _lernaService;
        /// <summary>
        /// None when neither the scan arguments nor the default location supply a fallback script.
        /// The fallback attempt is only possible when this holds a value.
        /// </summary>
        private readonly Maybe<INpmService> _npmPartialResultsFallbackService;
        /// <summary>
        /// Stateful accumulator for the new-tree path. Its status is written by one method and read
        /// by another, so calls must go reset, record, resolve and then end.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Turns the configured proxies into an http and https proxy pair for BuildProxies.
        /// </summary>
        private readonly INpmProxyBuilder _proxyBuilder;

        /// <summary>
        /// Default fallback script location. It is used only off Windows, only when the file exists
        /// and only when the scan arguments name no script.
        /// </summary>
        private const string NpmForkPartialResultsFallBackPath = "/bin/cx-npm-cli";
        /// <summary>
        /// A yarn.lock beside a package.json with neither npm lock file makes ShouldResolveFile
        /// skip that manifest.
        /// </summary>
        private const string YarnLockFileName = "yarn.lock";
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="NpmDependencyResolver"/> class.
        /// </summary>
        public NpmDependencyResolver(
            INpmService npmService,
            IScanArguments scanArguments,
            ILernaService lernaService,
            NpmPartialResultFallbackService.Factory fallbackServiceFactory,
            IDependencyResolutionService dependencyResolutionService,
            IFileSystem fileSystem,
            INpmProxyBuilder proxyBuilder)
        {
            _lernaService = lernaService;
            // On Windows, or when the default file is absent, this is null, so only an explicit
            // scan argument can then enable the fallback.
            var npmFallbackScriptPath = OperatingSystem.IsWindows() || !File.Exists(NpmForkPartialResultsFallBackPath) ? null : NpmForkPartialResultsFallBackPath;
            // An explicit argument wins over the default. For example, with an empty argument on
            // Linux and the default file present, the factory gets the default path, and with both
            // empty the field is None.
            _npmPartialResultsFallbackService = scanArguments.NpmPartialResultsFallbackScriptPath.IsNullOrWhitespace()
                ? npmFallbackScriptPath.IsNullOrWhitespace() ? Maybe<INpmService>.None : Maybe<INpmService>.Set(fallbackServiceFactory(npmFallbackScriptPath))
                : Maybe<INpmService>.Set(fallbackServiceFactory(scanArguments.NpmPartialResultsFallbackScriptPath));
            _npmService = npmService;
            _scanArguments = scanArguments;
            _dependencyResolutionService = dependencyResolutionService;
            _fileSystem = fileSystem;
            _proxyBuilder = proxyBuilder;
        }

        /// <inheritdoc/>
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern($"{Common.Npm.ManifestFileName}, {Common.Npm.LockFileName}, {Common.Npm.ShrinkwrapFileName}");

        /// <inheritdoc/>
        public DependencyType DependencyType => DependencyType.NPM;

        /// <inheritdoc/>
        public DependencyResolutionResult ResolveDependencies(
            string baseDirectory,
            string relativeFilePath,
            Model.Internal.ResolveOptions resolveOptions,
            Pipeline.Common.Diagnostics.IScanMetadataCollectionScope scope)
        {
            // The scope wraps the whole resolution, including the early prerequisite return, and
            // is disposed whichever way the method leaves.
            using (scope.StartNewScope(nameof(NpmDependencyResolver)))
            {
                // FullResults doubles as "all checks passed" here. Any other value is final and
                // returned with no dependencies and no message.
                var preRequisitesStatus = CheckPreRequisitesStatus(baseDirectory, relativeFilePath);
                if (preRequisitesStatus != DependencyResolverStatus.FullResults)
                {
                    return new DependencyResolutionResultV1()
                    {
                        PackageManagerFile = relativeFilePath,
                        ResolvingModuleType = ResolvingModuleType.Npm,
                        DependencyResolverStatus = preRequisitesStatus,
                    };
                }

                // The .npmrc is looked for only in the manifest's own folder, which is also the
                // folder npm runs in.
                var workingDirectory = Path.GetDirectoryName(Path.Combine(baseDirectory, relativeFilePath)) ?? string.Empty;
                var npmrcFile = Path.Combine(workingDirectory, Common.Npm.ConfigurationFileName);
                // The contents are captured before either edit, so the restore below undoes both
                // the environment cleanup and the proxy lines.
                var originalNpmrcFileContents = _fileSystem.ReadFile(npmrcFile);
                // The environment-variable cleanup runs only when partial results are enabled and
                // the file already exists.
                if (_scanArguments.ShouldResolvePartialResults && _fileSystem.FileExists(npmrcFile))
                {
                    CleanEnvVarsIfNonExisting(workingDirectory, npmrcFile);
                }

                // BuildProxies may create the .npmrc when it does not exist.
                if (!_scanArguments.Proxies.IsNullOrEmpty())
                {
                    BuildProxies(npmrcFile);
                }

                // The first attempt always uses the primary npm service.
                DependencyResolutionResult result = TryResolveDependencies(_npmService, baseDirectory, relativeFilePath, resolveOptions);
                // Only FailedToResolve triggers a retry. Statuses such as LernaNotAvailable,
                // PrerequisiteFailed or PartialResults keep the first result.
                var shouldAttemptFallback = result.DependencyResolverStatus == DependencyResolverStatus.FailedToResolve;
                // All three must hold: partial results enabled, a fallback service configured and
                // a FailedToResolve first attempt. Otherwise the first result stands.
                if (_scanArguments.ShouldResolvePartialResults && _npmPartialResultsFallbackService.HasValue && shouldAttemptFallback)
                {
                    Logger.Warning($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");
                    result = TryResolveDependencies(_npmPartialResultsFallbackService.Value, baseDirectory, relativeFilePath, resolveOptions);
                    // A fallback run that succeeds is downgraded to PartialResults, so callers can
                    // tell its output from a standard resolution. Any failure status from the
                    // fallback is passed through unchanged.
                    result.DependencyResolverStatus = result.DependencyResolverStatus == DependencyResolverStatus.FullResults
                        ? DependencyResolverStatus.PartialResults
                        : result.DependencyResolverStatus;
                }

                // The restore condition mirrors the two edit switches. When neither partial
                // results nor proxies are enabled, the file is left as found.
                if (_fileSystem.FileExists(npmrcFile))
                {
                    if (_scanArguments.ShouldResolvePartialResults || !_scanArguments.Proxies.IsNullOrEmpty())
                    {
                        _fileSystem.RestoreContent(npmrcFile, originalNpmrcFileContents);
                    }
                }

                // Whatever status the last attempt produced is returned, together with that
                // attempt's dependencies.
                return result;
            }
        }

        /// <summary>
        /// Same flow as ResolveDependencies, but the dependencies, status and message live in the
        /// dependency resolution service, and its end call builds the returned result.
        /// </summary>
        public DependencyResolutionResult ResolveDependenciesNewTree(
            Pipeline.Common.Diagnostics.IScanMetadataCollectionScope scope,
            Model.Internal.ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            using (scope.StartNewScope(nameof(NpmDependencyResolver)))
            {
                // The reset comes first so that state from a previous manifest does not leak in.
                // The file and module type are recorded before the checks so that an early return
                // still carries them.
                _dependencyResolutionService.ResetDependencyResolution();
                _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
                _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Npm);

                var preRequisitesStatus = CheckPreRequisitesStatus(baseDirectory, relativeFilePath);
                if (preRequisitesStatus != DependencyResolverStatus.FullResults)
                {
                    _dependencyResolutionService.SetDependencyResolverStatus(preRequisitesStatus);
                    // Ending here returns a result with the file, module type and prerequisite
                    // status but no dependencies.
                    return _dependencyResolutionService.EndDependencyResolution();
                }

                var workingDirectory = Path.GetDirectoryName(Path.Combine(baseDirectory, relativeFilePath)) ?? string.Empty;
                var npmrcFile = Path.Combine(workingDirectory, Common.Npm.ConfigurationFileName);
                var originalNpmrcFileContents = _fileSystem.ReadFile(npmrcFile);
                if (_scanArguments.ShouldResolvePartialResults && _fileSystem.FileExists(npmrcFile))
                {
                    CleanEnvVarsIfNonExisting(workingDirectory, npmrcFile);
                }

                if (!_scanArguments.Proxies.IsNullOrEmpty())
                {
                    BuildProxies(npmrcFile);
                }

                TryResolveDependenciesNewTree(_npmService, baseDirectory, relativeFilePath, resolveOptions);
                // TryResolveDependenciesNewTree returns nothing, so the outcome of the first
                // attempt is read back from the service.
                var shouldAttemptFallback =
                    _dependencyResolutionService.GetDependencyResolverStatus() == DependencyResolverStatus.FailedToResolve;
                if (_scanArguments.ShouldResolvePartialResults && _npmPartialResultsFallbackService.HasValue && shouldAttemptFallback)
                {
                    Logger.Warning($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");
                    // The fallback writes into the same service. It first resets the status to
                    // FullResults and then uses its own fresh dependency dictionary.
                    TryResolveDependenciesNewTree(_npmPartialResultsFallbackService.Value, baseDirectory, relativeFilePath, resolveOptions);
                    // The same rule as the flat path. FullResults from the fallback becomes
                    // PartialResults, and any other status stays as the fallback reported it.
                    _dependencyResolutionService.SetDependencyResolverStatus(_dependencyResolutionService.GetDependencyResolverStatus() == DependencyResolverStatus.FullResults
                        ? DependencyResolverStatus.PartialResults
                        : _dependencyResolutionService.GetDependencyResolverStatus());
                }

                if (_fileSystem.FileExists(npmrcFile))
                {
                    if (_scanArguments.ShouldResolvePartialResults || !_scanArguments.Proxies.IsNullOrEmpty())
                    {
                        _fileSystem.RestoreContent(npmrcFile, originalNpmrcFileContents);
                    }
                }

                // The result is produced only here, after the status and dependencies are final.
                return _dependencyResolutionService.EndDependencyResolution();
            }
        }

        /// <summary>
        /// The V1 attempt starts at PrerequisiteFailed, and every path through the try block
        /// replaces that with its own status.
        /// </summary>
        private DependencyResolutionResult TryResolveDependencies(
            INpmService service,
            string baseDirectory,
            string relativeFilePath,
            Model.Internal.ResolveOptions resolveOptions)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            var packageJsonFilePath = Path.Combine(baseDirectory, relativeFilePath);
            DependencyResolutionResultV1 result = new DependencyResolutionResultV1()
            {
                PackageManagerFile = relativeFilePath,
                ResolvingModuleType = ResolvingModuleType.Npm,
                DependencyResolverStatus = DependencyResolverStatus.PrerequisiteFailed,
            };

            // This check sits outside the try, so whatever it raises is not mapped to a status by
            // the catches below and leaves the method.
            Ensure.That($"{nameof(resolveOptions)} is not {nameof(NpmResolveOptions)}", resolveOptions is NpmResolveOptions);
            var npmResolveOptions = resolveOptions as NpmResolveOptions;

            try
            {
                // Thrown package-manager errors keep their own status. Any other exception maps to
                // FailedToResolve, which makes the run eligible for the fallback.
                BootstrapLernaProject(packageJsonFilePath, npmResolveOptions);
                // The tree is generated before the lerna branch. When options are absent, the
                // null-conditionals fall back to no install and no config path.
                var dependencyTree = GenerateDependencyTree(packageJsonFilePath, npmResolveOptions?.InstallDependencies ?? false, service, npmResolveOptions?.ConfigFileFullPath);
                if (npmResolveOptions?.UseLerna == true)
                {
                    // Lerna availability is checked only after the tree generation, so a lock file
                    // may already have been generated when LernaNotAvailable is returned.
                    if (!_lernaService.IsInstalled())
                    {
                        result.DependencyResolverStatus = DependencyResolverStatus.LernaNotAvailable;
                        return result;
                    }

                    // No tree is passed on the lerna path, so ResolveDependenciesRecursively lists
                    // the tree again through the primary service.
                    result.Dependencies.AddRange(ResolveFileDependencies(packageJsonFilePath, npmResolveOptions.LernaHoist, _lernaService).EmptyIfNull());
                }
                else
                {
                    // The non-lerna path reuses the tree generated above, so npm lists the project
                    // only once.
                    result.Dependencies.AddRange(ResolveFileDependencies(packageJsonFilePath, dependencyTree).EmptyIfNull());
                }

                // The tree from the npm listing and the resolved list are compared by count. A
                // shorter resolved list is reported as PartialResults rather than FullResults,
                // because entries without a version, or marked missing, are dropped while
                // resolving. For example, 40 listed against 37 resolved gives PartialResults.
                if (dependencyTree.Dependencies.Count > result.Dependencies.Count)
                {
                    // NPM fails silently, which may cause us to get incomplete results without being able to detect it. The results list is shorter than the output of 'npm list --all'
                    result.DependencyResolverStatus = DependencyResolverStatus.PartialResults;
                }
                else
                {
                    // A resolved list as long as the tree's entries or longer counts as full.
                    result.DependencyResolverStatus = DependencyResolverStatus.FullResults;
                }
            }
            catch (Exceptions.PackageManagerException exception)
            {
                exception.Log(Logger);
                result.DependencyResolverStatus = exception.Status;
                // The package manager's own status is kept, and its message is prefixed so the
                // result names npm as the failing tool.
                result.Message = "Npm package manager failed - " + exception.Message;
            }
            catch (Exception exception)
            {
                Logger.Error($"{nameof(NpmDependencyResolver)} failed.", exception);
                // Only this catch produces FailedToResolve, which is the single status that lets
                // the caller try the fallback.
                result.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                result.Message = $"{nameof(NpmDependencyResolver)} failed - " + exception.Message;
            }

            return result;
        }

        /// <summary>
        /// Writes its outcome into the dependency resolution service instead of returning it. The
        /// caller reads the status back afterwards.
        /// </summary>
        private void TryResolveDependenciesNewTree(
            INpmService service,
            string baseDirectory,
            string relativeFilePath,
            Model.Internal.ResolveOptions resolveOptions)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            // The status is reset to FullResults here so that a status left by the first attempt
            // does not carry into a fallback run.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);
            var packageJsonFilePath = Path.Combine(baseDirectory, relativeFilePath);

            Ensure.That($"{nameof(resolveOptions)} is not {nameof(NpmResolveOptions)}", resolveOptions is NpmResolveOptions);
            var npmResolveOptions = resolveOptions as NpmResolveOptions;

            // Keyed by "name:version". Each value pairs the id with the V2 node. A new dictionary
            // per attempt keeps fallback results apart from the first run's.
            var allDependencies = new Dictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)>();
            try
            {
                BootstrapLernaProject(packageJsonFilePath, npmResolveOptions);
                var dependencyTree = GenerateDependencyTree(packageJsonFilePath, npmResolveOptions?.InstallDependencies ?? false, service, npmResolveOptions?.ConfigFileFullPath);
                if (npmResolveOptions?.UseLerna == true)
                {
                    if (!_lernaService.IsInstalled())
                    {
                        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.LernaNotAvailable);
                        return;
                    }

                    // The lerna overload passes no tree, so the tree is listed again through the
                    // primary service.
                    ResolveFileDependenciesNewTree(packageJsonFilePath, npmResolveOptions.LernaHoist, _lernaService, allDependencies);
                }
                else
                {
                    // This overload takes the dictionary before the tree. Reusing the tree here
                    // avoids a second listing.
                    ResolveFileDependenciesNewTree(packageJsonFilePath, allDependencies, dependencyTree);
                }

                // The tree's Dependencies are its top-level entries, while the dictionary also
                // holds nested ones, each distinct name and version once. For example, 5 top-level
                // entries that flatten to 12 give FullResults, and 5 where 4 have no version and
                // no children flatten to 1 and give PartialResults.
                if (dependencyTree.Dependencies.Count > allDependencies.Count)
                {
                    // NPM fails silently, which may cause us to get incomplete results without being able to detect it. The results list is shorter than the output of 'npm list --all'
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.PartialResults);
                }
                else
                {
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);
                }
            }
            catch (Exceptions.PackageManagerException exception)
            {
                exception.Log(Logger);
                _dependencyResolutionService.SetDependencyResolverStatus(exception.Status);
                // Same message prefix as the V1 path, stored in the service.
                _dependencyResolutionService.SetMessage("Npm package manager failed - " + exception.Message);
            }
            catch (Exception exception)
            {
                Logger.Error($"{nameof(NpmDependencyResolver)} failed.", exception);
                // FailedToResolve is left in the service, where the caller's fallback check reads
                // it.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                _dependencyResolutionService.SetMessage($"{nameof(NpmDependencyResolver)} failed - " + exception.Message);
            }
        }

        /// <summary>
        /// Clean environment variables in .npmrc file if don't exist in environment.
        /// Reason, npm fails to `npm list` if don't have an env var defined.
        /// </summary>
        private void CleanEnvVarsIfNonExisting(string workingDirectory, string npmrcFile)
        {
            // Probes the config by reading the package-lock setting through the primary npm
            // service. Only a PrerequisiteException whose error contains the env-replace text
            // triggers cleanup, and any other exception is not caught here.
            try
            {
                _npmService.GetPackageLockConfigValue(workingDirectory);
            }
            catch (Exceptions.PrerequisiteException exception) when (exception.Error.Contains("Failed to replace env in config"))
            {
                // .npmrc file is pointing to content on environment variables that are not declared
                // at the moment
                var cleanContent = File.ReadAllLines(npmrcFile).Where(line => !line.Contains("${"));
                // Every line containing "${" is dropped, even one whose variable is set, and the
                // file is written directly rather than through the file-system abstraction. The
                // caller's later restore puts the original lines back.
                File.WriteAllLines(npmrcFile, cleanContent);
            }
        }

        private void BuildProxies(string npmrcFile)
        {
            // Either value of the pair may be empty. When both are, nothing is written and the
            // .npmrc is left as it was.
            var (httpProxy, httpsProxy) = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            if (!string.IsNullOrEmpty(httpProxy) || !string.IsNullOrEmpty(httpsProxy))
            {
                Ensure.NotNullOrEmpty(nameof(npmrcFile), npmrcFile);
                var proxies = new List<string>();
                if (!string.IsNullOrEmpty(httpProxy))
                {
                    // An http proxy becomes a "proxy=<value>" line and an https proxy becomes an
                    // "https-proxy=<value>" line, and only the non-empty ones are written.
                    proxies.Add($"proxy={httpProxy}");
                }

                if (!string.IsNullOrEmpty(httpsProxy))
                {
                    proxies.Add($"https-proxy={httpsProxy}");
                }

                if (_fileSystem.FileExists(npmrcFile))
                {
                    var content = _fileSystem.ReadFile(npmrcFile);
                    string[] delimiters = { "\r\n", "\n", Environment.NewLine };
                    // Every existing line containing "proxy=" is dropped, which also removes
                    // https-proxy lines, so the new values replace earlier settings rather than
                    // adding duplicates. Blank lines are removed and line endings become
                    // Environment.NewLine.
                    var lineContentLines = content.Split(delimiters, StringSplitOptions.RemoveEmptyEntries)
                                            .Where(line => !line.Contains("proxy="))
                                            .Concat(proxies);
                    _fileSystem.WriteFile(npmrcFile, string.Join(Environment.NewLine, lineContentLines.ToArray()));
                    return;
                }

                // When no .npmrc exists, one is created holding only the proxy lines.
                _fileSystem.WriteFile(npmrcFile, string.Join(Environment.NewLine, proxies.ToArray()));
            }
        }

        /// <summary>
        /// The file check runs first, so manifests this resolver skips never query whether npm is
        /// installed.
        /// </summary>
        private DependencyResolverStatus CheckPreRequisitesStatus(string baseDirectory, string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            if (!ShouldResolveFile(Path.Combine(baseDirectory, relativeFilePath)))
            {
                // Files this resolver skips report ShouldNotBeResolved rather than a failure.
                return DependencyResolverStatus.ShouldNotBeResolved;
            }

            if (!_npmService.IsInstalled())
            {
                Logger.Error("Npm package manager is not installed");
                return DependencyResolverStatus.PrerequisiteFailed;
            }

            return DependencyResolverStatus.FullResults;
        }

        private static bool ShouldResolveFile(string fullFilePath)
        {
            // The name comparison ignores case. For example, package.json alone resolves,
            // package.json with yarn.lock only is skipped, and package.json with yarn.lock plus a
            // package-lock file resolves. Any other file name is skipped.
            var resolveNpm = Path.GetFileName(fullFilePath).EqualsIgnoreCase(Common.Npm.ManifestFileName) &&
                             (fullFilePath.DoesFileExistInSameFolder(Common.Npm.LockFileName)
                             || fullFilePath.DoesFileExistInSameFolder(Common.Npm.ShrinkwrapFileName)
                             || !fullFilePath.DoesFileExistInSameFolder(YarnLockFileName));

            if (!resolveNpm)
            {
                Logger.Debug($"{nameof(NpmService)} skipped {fullFilePath}");
            }

            return resolveNpm;
        }

        /// <summary>
        /// A lerna project is bootstrapped before its tree is generated, since the lock file that
        /// the generation writes would keep the bootstrap below from running.
        /// </summary>
        private void BootstrapLernaProject(string packageJsonFileFullPath, NpmResolveOptions npmResolveOptions)
        {
            // Bootstraps only when lerna is requested and installed and neither lock nor
            // shrinkwrap file exists beside the manifest.
            if (npmResolveOptions?.UseLerna == true && _lernaService.IsInstalled() &&
                !packageJsonFileFullPath.DoesFileExistInSameFolder(Common.Npm.LockFileName) &&
                !packageJsonFileFullPath.DoesFileExistInSameFolder(Common.Npm.ShrinkwrapFileName))
            {
                // The hoist flag from the options is passed through to the bootstrap command.
                _lernaService.RunBootstrapCommand(Path.GetDirectoryName(packageJsonFileFullPath)!, npmResolveOptions.LernaHoist);
            }
        }

        /// <summary>
        /// Lerna variant. It bootstraps again if neither lock file exists at this point, then
        /// flattens the given tree or, when none is given, one listed by the primary service.
        /// </summary>
        private IReadOnlyCollection<global::ResolvedDependencyV1> ResolveFileDependencies(string packageJsonFileFullPath, bool useHoistFlag, ILernaService lernaService, NpmListResult npmListResult = null)
        {
            var workingDirectory = Path.GetDirectoryName(packageJsonFileFullPath)!;
            if (!packageJsonFileFullPath.DoesFileExistInSameFolder(Common.Npm.LockFileName) &&
                !packageJsonFileFullPath.DoesFileExistInSameFolder(Common.Npm.ShrinkwrapFileName))
            {
                lernaService.RunBootstrapCommand(workingDirectory, useHoistFlag);
            }

            return ResolveDependenciesRecursively(workingDirectory, npmListResult);
        }

        /// <summary>
        /// Non-lerna variant. It only flattens, with no bootstrap step.
        /// </summary>
        private IReadOnlyCollection<global::ResolvedDependencyV1> ResolveFileDependencies(string packageJsonFileFullPath, NpmListResult npmListResult = null)
        {
            var workingDirectory = Path.GetDirectoryName(packageJsonFileFullPath)!;
            return ResolveDependenciesRecursively(workingDirectory, npmListResult);
        }

        /// <summary>
        /// New-tree lerna variant, with the same bootstrap rule as the V1 overload. Results go into
        /// the caller's dictionary.
        /// </summary>
        private void ResolveFileDependenciesNewTree(string packageJsonFileFullPath, bool useHoistFlag, ILernaService lernaService, IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies, NpmListResult npmListResult = null)
        {
            var workingDirectory = Path.GetDirectoryName(packageJsonFileFullPath)!;
            if (!packageJsonFileFullPath.DoesFileExistInSameFolder(Common.Npm.LockFileName) &&
                !packageJsonFileFullPath.DoesFileExistInSameFolder(Common.Npm.ShrinkwrapFileName))
            {
                lernaService.RunBootstrapCommand(workingDirectory, useHoistFlag);
            }

            ResolveDependenciesRecursivelyNewTree(workingDirectory, npmListResult, allDependencies);
        }

        /// <summary>
        /// New-tree non-lerna variant, which fills the caller's dictionary from the given tree.
        /// </summary>
        private void ResolveFileDependenciesNewTree(string packageJsonFileFullPath, IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies, NpmListResult npmListResult = null)
        {
            var workingDirectory = Path.GetDirectoryName(packageJsonFileFullPath)!;

            ResolveDependenciesRecursivelyNewTree(workingDirectory, npmListResult, allDependencies);
        }

        /// <summary>
        /// With a lock or shrinkwrap file present, neither install nor lock generation runs and the
        /// existing file is listed as is.
        /// </summary>
        private NpmListResult GenerateDependencyTree(string packageJsonFileFullPath, bool installDependencies, INpmService npmService, string configFilePath = null)
        {
            var workingDirectory = Path.GetDirectoryName(packageJsonFileFullPath)!;
            if (!packageJsonFileFullPath.DoesFileExistInSameFolder(Common.Npm.LockFileName) &&
                !packageJsonFileFullPath.DoesFileExistInSameFolder(Common.Npm.ShrinkwrapFileName))
            {
                if (installDependencies)
                {
                    // A full install is requested by the options. Otherwise only a lock file is
                    // generated, with the partial-results flag passed through.
                    npmService.RunInstallCommand(workingDirectory, configFilePath);
                }
                else
                {
                    npmService.GeneratePackageLockFile(workingDirectory, _scanArguments.ShouldResolvePartialResults, configFilePath);
                }
            }

            // The listing comes from the service passed in, so a fallback attempt lists through
            // the fallback service.
            return npmService.GenerateDependencyTree(workingDirectory);
        }

        /// <summary>
        /// Flattens the tree into one record per dependency id, so a package reached through
        /// several paths collapses into one entry.
        /// </summary>
        private IReadOnlyCollection<global::ResolvedDependencyV1> ResolveDependenciesRecursively(string projectDirectory, NpmListResult npmListResult)
        {
            var flattenedResolvedDependencies = new Dictionary<ResolvedDependencyId, global::ResolvedDependencyV1>();
            // Top-level entries marked missing are skipped, and a null dependency map is treated
            // as empty.
            foreach (var (dependencyName, dependency) in (npmListResult ?? _npmService.GenerateDependencyTree(projectDirectory)).Dependencies.EmptyIfNull().Where(e => !e.Value.Missing))
            {
                // Top-level entries are direct. Each entry's dev flag is inherited by its whole
                // subtree.
                ExtractDependenciesRecursive(dependency, dependencyName, flattenedResolvedDependencies, isDirect: true, isDev: dependency.Dev);
            }

            return flattenedResolvedDependencies.Values.ToList();
        }

        private void ResolveDependenciesRecursivelyNewTree(string projectDirectory, NpmListResult npmListResult, IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies)
        {
            foreach (var (dependencyName, dependency) in (npmListResult ?? _npmService.GenerateDependencyTree(projectDirectory)).Dependencies.EmptyIfNull().Where(e => !e.Value.Missing))
            {
                ExtractDependenciesRecursiveNewTree(dependency, dependencyName, allDependencies, isDirect: true, isDev: dependency.Dev);
            }

            CreateRelationshipBetweenResolvedDependenciesV2(allDependencies);
        }

        /// <summary>
        /// Walks depth first, so children are extracted before their parent is stored. A
        /// versionless node is dropped together with its subtree.
        /// </summary>
        private void ExtractDependenciesRecursive(
            PackageLockDependency dependency,
            string dependencyName,
            IDictionary<ResolvedDependencyId, global::ResolvedDependencyV1> extractedDependencies,
            bool isDirect,
            bool isDev)
        {
            if (dependency.Version.IsNullOrWhitespace())
            {
                Logger.Debug($"Dependency without version encountered while parsing dependencies. [name={dependencyName}]", dependency);
                return;
            }

            // The resolved location from the lock data is passed along with the name, version and
            // flags.
            var result = ResolvedDependencyCreatorV1.CreateNpm(
                name: dependencyName,
                version: dependency.Version,
                isDirect: isDirect,
                isDevelopment: isDev,
                dependency.Resolved);

            foreach (var (childName, childDependency) in dependency.Dependencies.EmptyIfNull())
            {
                if (childDependency.Version.IsNullOrWhitespace())
                {
                    Logger.Debug($"Dependency without version encountered while parsing dependencies. [name={childName}]", childDependency);
                    continue;
                }

                // The child id uses the default for its third component. Versionless children are
                // neither linked nor walked.
                result.AddChild(new ResolvedDependencyId(childName, childDependency.Version, default));
                // Descendants are never direct, but they keep the dev flag passed down from the
                // top-level entry.
                ExtractDependenciesRecursive(childDependency, childName, extractedDependencies, isDirect: false, isDev);
            }

            // Prevent replacing existing child in case True is going to be replaced by False
            if (extractedDependencies.ContainsKey(result.Id) && (dependency.Dependencies).None())
            {
                // The first stored record is kept, and only the direct and dev flags of this
                // occurrence are folded into it.
                ChangeIsDirectIfNeeded(extractedDependencies[result.Id], result);
                ChangeIsDevIfNeeded(extractedDependencies[result.Id], result);
                return;
            }

            if (extractedDependencies.ContainsKey(result.Id))
            {
                // A repeat occurrence with children adds its new child ids to the stored record
                // instead of replacing it.
                MergeExtractedChildren(extractedDependencies[result.Id], result);
                ChangeIsDirectIfNeeded(extractedDependencies[result.Id], result);
                ChangeIsDevIfNeeded(extractedDependencies[result.Id], result);
                return;
            }

            // First sighting of this id: the new record is stored.
            extractedDependencies[result.Id] = result;
        }

        /// <summary>
        /// Each call creates a node with a fresh Guid, but only the first node stored for a
        /// "name:version" key survives. Later occurrences fold their children and flags into it.
        /// </summary>
        private void ExtractDependenciesRecursiveNewTree(
            PackageLockDependency dependency,
            string dependencyName,
            IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> extractedDependencies,
            bool isDirect,
            bool isDev)
        {
            if (dependency.Version.IsNullOrWhitespace())
            {
                Logger.Debug($"Dependency without version encountered while parsing dependencies. [name={dependencyName}]", dependency);
                return;
            }

            var result = ResolvedDependencyCreatorV2.CreateNpm(
                nodeId: Guid.NewGuid(),
                name: dependencyName,
                version: dependency.Version,
                isDirect: isDirect,
                isDevelopment: isDev,
                resolvedUrl: dependency.Resolved);

            // For example, name react with version 18.2.0 gives "react:18.2.0". Children are later
            // linked only when their id's ToString equals such a key.
            var compositeKey = $"{dependencyName}:{dependency.Version}";
            // The flags are merged before the children are walked as well as after.
            if (extractedDependencies.ContainsKey(compositeKey))
            {
                ChangeIsDirectIfNeeded(extractedDependencies[compositeKey].Item2, result);
                ChangeIsDevIfNeeded(extractedDependencies[compositeKey].Item2, result);
            }

            foreach (var (childName, childDependency) in dependency.Dependencies.EmptyIfNull())
            {
                if (childDependency.Version.IsNullOrWhitespace())
                {
                    Logger.Debug($"Dependency without version encountered while parsing dependencies. [name={childName}]", childDependency);
                    continue;
                }

                var childDependencyId = new ChildDependencyId(childName, childDependency.Version);
                // Keeps each child id once within a single occurrence.
                if (!result.Children.Contains(childDependencyId))
                {
                    result.Children.Add(childDependencyId);
                }

                ExtractDependenciesRecursiveNewTree(childDependency, childName, extractedDependencies, isDirect: false, isDev);
            }

            // Checked again after the recursion, because the descent may have stored this key, for
            // example when the package appears inside its own subtree.
            if (extractedDependencies.TryGetValue(compositeKey, out var extractedResolvedDependency))
            {
                MergeExtractedChildrenNewTree(extractedResolvedDependency.Item2, result);

                ChangeIsDirectIfNeeded(extractedResolvedDependency.Item2, result);
                ChangeIsDevIfNeeded(extractedResolvedDependency.Item2, result);
                return;
            }

            // The V2 node's own id is stored alongside it, and the later linking checks that both
            // are set.
            extractedDependencies[compositeKey] = (result.Id, result);
        }

        /// <summary>
        /// Adds every collected node to the service, then links each to those children that have an
        /// entry in the dictionary. Children without one are skipped.
        /// </summary>
        private void CreateRelationshipBetweenResolvedDependenciesV2(IDictionary<string, (ResolvedDependencyId, ResolvedDependencyV2)> allDependencies)
        {
            foreach (var (_, (_, resolvedDependency)) in allDependencies)
            {
                var childDependencyIds = resolvedDependency.Children;

                _dependencyResolutionService.AddDependency(resolvedDependency);
                childDependencyIds.ForEach(e =>
                {
                    // On a miss TryGetValue leaves a default tuple with null items, which the null
                    // checks below filter out.
                    allDependencies.TryGetValue(e.ToString(), out var childResolvedDependency);
                    if (childResolvedDependency.Item1 != null && childResolvedDependency.Item2 != null)
                    {
                        _dependencyResolutionService.AddChildDependency(resolvedDependency, childResolvedDependency.Item2);
                    }
                });
            }
        }

        /// <summary>
        /// One-way: once any occurrence is direct, the record stays direct.
        /// </summary>
        private void ChangeIsDirectIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
        {
            if (srcResolvedDependency.IsDirect)
            {
                dstResolvedDependency.IsDirect = true;
            }
        }

        /// <summary>
        /// One-way the other way: a record ends as development only if every occurrence was
        /// development.
        /// </summary>
        private void ChangeIsDevIfNeeded(ResolvedDependency dstResolvedDependency, ResolvedDependency srcResolvedDependency)
        {
            if (srcResolvedDependency.IsDevelopment == false)
            {
                dstResolvedDependency.IsDevelopment = false;
            }
        }

        /// <summary>
        /// Union of child ids by Equals. The stored children keep their order and unseen ones are
        /// appended.
        /// </summary>
        private void MergeExtractedChildren(global::ResolvedDependencyV1 dstResolvedDependency, global::ResolvedDependencyV1 srcResolvedDependency)
        {
            var dstResolvedDependencyChildIds = srcResolvedDependency.Children.Where(x => !dstResolvedDependency.Children.Any(y => y.Equals(x)));

            dstResolvedDependency.Children.AddRange(dstResolvedDependencyChildIds);
        }

        /// <summary>
        /// Same union rule for V2 children, appending only child ids not already present.
        /// </summary>
        private void MergeExtractedChildrenNewTree(ResolvedDependencyV2 dstResolvedDependency, ResolvedDependencyV2 srcResolvedDependency)
        {
            var childIds = srcResolvedDependency.Children.Where(x => !dstResolvedDependency.Children.Any(y => y.Equals(x)));

            dstResolvedDependency.Children.AddRange(childIds);
        }
    }
}
