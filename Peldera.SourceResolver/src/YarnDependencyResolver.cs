/*
 * Resolves a Yarn project at a manifest location. When a yarn.lock exists and partial results are
 * off, that lock is parsed directly; otherwise the Yarn build runs in the manifest directory and
 * the lock it produces is parsed. ResolveDependencies returns a filled
 * DependencyResolutionResultV1, while ResolveDependenciesNewTree feeds the same steps into the
 * injected resolution service. When proxies are configured, a .yarnrc is located or chosen, proxy
 * lines are written into it for the run, and it is handed to RestoreContent with its earlier
 * content afterwards. Whenever the build runs, the lock file's earlier content is written back
 * afterwards if it was non-empty. With partial results enabled, a package manager failure during
 * the build switches to IYarnFallbackService and reports PartialResults.
 */
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using ResolveOptions = Peldera.SourceResolver.Model.Internal.ResolveOptions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Yarn;

namespace Peldera.SourceResolver
{
    /// <summary>
    ///     Represents a Yarn dependency resolver.
    /// </summary>
    public sealed class YarnDependencyResolver : IDependencyResolver, IDependencyResolutionConfiguration
    {
        private static readonly Logging.Abstractions.Interfaces.IExtendedLogger Logger =
            Logging.Logger.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared across calls and reset at the start of every ResolveDependenciesNewTree call,
        /// which builds its whole result inside it.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Supplies Proxies, which controls whether .yarnrc is edited, and
        /// ShouldResolvePartialResults, which chooses between parsing the existing lock and running
        /// the build with fallback.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        private readonly IYarnDependenciesProvider _yarnDependenciesProvider;
        private readonly IYarnFallbackService _yarnFallbackService;
        private readonly IYarnService _yarnService;
        /// <summary>
        /// Turns the configured proxies into the HTTP and HTTPS values that BuildProxies writes.
        /// </summary>
        private readonly IYarnProxyBuilder _proxyBuilder;

        /// <summary>
        ///     Describes supported files, 
        /// </summary>
        public ScanFilePattern SupportedFilePatterns => new("package.json, yarn.lock");

        public DependencyType DependencyType => DependencyType.YARN;

        private const string YarnLockFileName = "yarn.lock";
        private const string PackageJsonFileName = "package.json";

        public YarnDependencyResolver(
            IYarnDependenciesProvider yarnDependenciesProvider,
            IYarnService yarnService,
            IYarnFallbackService yarnFallbackService,
            IScanArguments scanArguments,
            IFileSystem fileSystem,
            IDependencyResolutionService dependencyResolutionService,
            IYarnProxyBuilder proxyBuilder)
        {
            _fileSystem = fileSystem;
            _yarnService = yarnService;
            _scanArguments = scanArguments;
            _yarnFallbackService = yarnFallbackService;
            _yarnDependenciesProvider = yarnDependenciesProvider;
            _dependencyResolutionService = dependencyResolutionService;
            _proxyBuilder = proxyBuilder;
        }

        /// <inheritdoc />
        public DependencyResolutionResult ResolveDependencies(
            string baseDirectory, 
            string relativeFilePath, 
            ResolveOptions resolveOptions, 
            IScanMetadataCollectionScope scope)
        {
            // Arguments are validated before a scope is opened, so a blank path throws before any
            // diagnostics or file changes happen.
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            using var internalScope = scope.StartNewScope(nameof(YarnDependencyResolver));

            var fullManifestFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // GetDirectoryName returns null for a root path; the empty-string fallback makes the
            // .yarnrc lookup below relative to the current directory.
            var manifestFileLocation = Path.GetDirectoryName(fullManifestFilePath) ?? string.Empty;
            var yarnrcFileContent = string.Empty;
            var yarnrcFile = GetYarnrcFile(baseDirectory, manifestFileLocation);

            // The status starts as YarnNotAvailable and only changes once the installation check
            // passes and resolution runs.
            var dependencyResolutionResult = new DependencyResolutionResultV1
            {
                PackageManagerFile = relativeFilePath,
                ResolvingModuleType = ResolvingModuleType.Yarn,
                DependencyResolverStatus = DependencyResolverStatus.YarnNotAvailable
            };

            // Installation is checked before any .yarnrc edit, so an early return leaves
            // configuration files untouched.
            if (!_yarnService.IsInstalled())
            {
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.YarnNotAvailable;
                Logger.Error("Yarn package manager is not installed");
                return dependencyResolutionResult;
            }

            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                if (yarnrcFile.IsNullOrEmpty())
                {
                    // With no existing .yarnrc, a new one goes into the manifest directory and the
                    // saved content stays empty.
                    yarnrcFile = Path.Combine(manifestFileLocation, Common.Yarn.ConfigurationFileName);
                }
                else
                {
                    // The existing content is saved before BuildProxies rewrites the file, so the
                    // finally block can hand it back.
                    yarnrcFileContent = _fileSystem.ReadFile(yarnrcFile);
                }

                BuildProxies(yarnrcFile);
            }
            try
            {
                (DependencyResolverStatus resolvedStatus, IEnumerable<ResolvedDependencyV1> resolvedDependencies) = ResolveDependencies(Path.GetDirectoryName(fullManifestFilePath));
                dependencyResolutionResult.Dependencies.AddRange(resolvedDependencies);
                dependencyResolutionResult.DependencyResolverStatus = resolvedStatus;
            }
            catch (PackageManagerException ex)
            {
                ex.Log(Logger);
                dependencyResolutionResult.DependencyResolverStatus = ex.Status;
                dependencyResolutionResult.Message = $"Yarn package manager failed - {ex.Message}";
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(YarnDependencyResolver)}", ex);
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                dependencyResolutionResult.Message = $"{nameof(YarnDependencyResolver)} failed - {ex.Message}";
            }
            finally
            {
                // This repeats the set-up condition, so RestoreContent runs only when the proxy
                // branch above ran.
                if (!_scanArguments.Proxies.IsNullOrEmpty())
                {
                    _fileSystem.RestoreContent(yarnrcFile, yarnrcFileContent);
                }
            }

            return dependencyResolutionResult;
        }

        public DependencyResolutionResult ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            using var internalScope = scope.StartNewScope(nameof(YarnDependencyResolver));
            // The reset comes first, because the shared service still holds the previous call's
            // state.
            _dependencyResolutionService.ResetDependencyResolution();

            var fullManifestFilePath = Path.Combine(baseDirectory, relativeFilePath);

            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Yarn);
            // Starts as YarnNotAvailable, so the early return below reports that status without
            // setting it again.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.YarnNotAvailable);

            var manifestFileLocation = Path.GetDirectoryName(fullManifestFilePath) ?? string.Empty;
            var yarnrcFileContent = string.Empty;
            var yarnrcFile = GetYarnrcFile(baseDirectory, manifestFileLocation);


            if (!_yarnService.IsInstalled())
            {
                Logger.Error("Yarn package manager is not installed");
                // Ends with the YarnNotAvailable status set above and no dependencies.
                return _dependencyResolutionService.EndDependencyResolution();
            }

            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                if (yarnrcFile.IsNullOrEmpty())
                {
                    yarnrcFile = Path.Combine(manifestFileLocation, Common.Yarn.ConfigurationFileName);
                }
                else
                {
                    yarnrcFileContent = _fileSystem.ReadFile(yarnrcFile);
                }

                BuildProxies(yarnrcFile);
            }

            try
            {
                // Status and dependencies are written straight into the service; exceptions
                // override the status in the catches below.
                ResolveDependencies(_dependencyResolutionService, Path.GetDirectoryName(fullManifestFilePath));
            }
            catch (PackageManagerException ex)
            {
                ex.Log(Logger);
                _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                _dependencyResolutionService.SetMessage($"Yarn package manager failed - {ex.Message}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(YarnDependencyResolver)}", ex);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                _dependencyResolutionService.SetMessage($"{nameof(YarnDependencyResolver)} failed - {ex.Message}");
            }
            finally
            {
                if (!_scanArguments.Proxies.IsNullOrEmpty())
                {
                    _fileSystem.RestoreContent(yarnrcFile, yarnrcFileContent);
                }
            }

            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// The existing lock is trusted only when partial results are off. A missing lock always
        /// triggers the build, and with partial results on, the build runs even when a lock exists.
        /// </summary>
        private (DependencyResolverStatus, IEnumerable<ResolvedDependencyV1>) ResolveDependencies(string workingDirectory)
        {
            var lockFilePath = Path.Combine(workingDirectory, YarnLockFileName);
            if (File.Exists(lockFilePath) && !_scanArguments.ShouldResolvePartialResults)
                return (DependencyResolverStatus.FullResults, _yarnDependenciesProvider.ParseYarnLockFile(workingDirectory).ToList());

            return ResolveDependenciesWithInstallation(workingDirectory, lockFilePath);
        }

        private (DependencyResolverStatus, IEnumerable<ResolvedDependencyV1>) ResolveDependenciesWithInstallation(string workingDirectory,
            string lockFilePath)
        {
            // The current lock content is read before the build can change the file, so it can be
            // written back afterwards.
            var existingLockContent = _fileSystem.ReadFile(lockFilePath);
            try
            {
                return (DependencyResolverStatus.FullResults, TryResolveDependencies(workingDirectory));
            }
            catch (PackageManagerException ex) when (_scanArguments.ShouldResolvePartialResults)
            {
                ex.Log(Logger);

                return (DependencyResolverStatus.PartialResults, UseFallbackSystem(workingDirectory));
            }
            finally
            {
                // Empty content, such as when there was no lock to read, writes nothing back, so a
                // lock created by the build stays on disk.
                if (!string.IsNullOrEmpty(existingLockContent))
                {
                    _fileSystem.WriteFile(lockFilePath, existingLockContent);
                }
            }
        }

        private IEnumerable<ResolvedDependencyV1> TryResolveDependencies(string workingDirectory)
        {
            _yarnService.RunBuildCommand(workingDirectory);

            // ToList forces parsing here, inside the caller's try block, so the generated lock is
            // read before the finally block writes the old content over it.
            return _yarnDependenciesProvider.ParseYarnLockFile(workingDirectory).ToList();
        }

        private IEnumerable<ResolvedDependencyV1> UseFallbackSystem(string workingDirectory)
        {
            Logger.Warning("Could not resolve " + workingDirectory + " in standard way, working with fallback logic");
            // The fallback service receives the package.json path, and the lock file is parsed
            // again after it runs.
            _yarnFallbackService.ApplyFallbackSystem(Path.Combine(workingDirectory, PackageJsonFileName));

            return _yarnDependenciesProvider.ParseYarnLockFile(workingDirectory).ToList();
        }

        private void ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string workingDirectory)
        {
            var lockFilePath = Path.Combine(workingDirectory, YarnLockFileName);
            if (File.Exists(lockFilePath) && !_scanArguments.ShouldResolvePartialResults)
            {
                // The status is set before parsing, so if parsing throws, the caller's catch
                // overwrites it.
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);
                _yarnDependenciesProvider.ParseYarnLockFile(dependencyResolutionService, workingDirectory);
                return;
            }

            ResolveDependenciesWithInstallation(dependencyResolutionService, workingDirectory, lockFilePath);
        }

        private void ResolveDependenciesWithInstallation(IDependencyResolutionService dependencyResolutionService,
            string workingDirectory, string lockFilePath)
        {
            // Read before the build so the finally block can write back a non-empty earlier lock
            // after parsing.
            var existingLockContent = _fileSystem.ReadFile(lockFilePath);
            try
            {
                _yarnService.RunBuildCommand(workingDirectory);
                _yarnDependenciesProvider.ParseYarnLockFile(dependencyResolutionService, workingDirectory);
                // FullResults is set only after parsing, so a throw during the build or parse
                // leaves the status to the catch blocks.
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);

                return;
            }
            catch (PackageManagerException knownException) when (_scanArguments.ShouldResolvePartialResults)
            {
                knownException.Log(Logger);
                Logger.Warning("Could not resolve " + workingDirectory + " in standard way, working with fallback logic");
                _yarnFallbackService.ApplyFallbackSystem(Path.Combine(workingDirectory, PackageJsonFileName));

                _yarnDependenciesProvider.ParseYarnLockFile(dependencyResolutionService, workingDirectory);

                // PartialResults is set only after the fallback parse succeeds; an exception from
                // the fallback propagates with the status unchanged from here.
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.PartialResults);
                return;
            }
            finally
            {
                if (!string.IsNullOrEmpty(existingLockContent))
                {
                    _fileSystem.WriteFile(lockFilePath, existingLockContent);
                }
            }
        }

        /// <summary>
        /// Writes at most two lines: "proxy" followed by the quoted HTTP value, and "https-proxy"
        /// followed by the quoted HTTPS value, each only when non-empty. When both values are
        /// empty, the file is left untouched.
        /// </summary>
        private void BuildProxies(string yarnrcFile)
        {
            var (http_proxy, https_proxy) = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            if (!string.IsNullOrEmpty(http_proxy) || !string.IsNullOrEmpty(https_proxy))
            {
                var newLines = new List<string>();
                if (!string.IsNullOrEmpty(http_proxy))
                {
                    newLines.Add("proxy \"" + http_proxy + "\"");
                }
                if (!string.IsNullOrEmpty(https_proxy))
                {
                    newLines.Add("https-proxy \"" + https_proxy + "\"");
                }

                // A missing file is created containing only the proxy lines.
                if (!_fileSystem.FileExists(yarnrcFile))
                {
                    _fileSystem.WriteFile(yarnrcFile, string.Join(Environment.NewLine, newLines.ToArray()));
                    return;
                }

                // Any line containing "proxy " is dropped, which removes both existing proxy and
                // https-proxy lines before the new ones are appended. Empty lines are dropped too,
                // so they do not survive the rewrite.
                var linesWithOutProxy = _fileSystem
                    .ReadFile(yarnrcFile)
                    .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => !line.Contains("proxy "))
                    .Concat(newLines);

                _fileSystem.WriteFile(yarnrcFile, string.Join(Environment.NewLine, linesWithOutProxy.ToArray()));
            }
        }

        /// <summary>
        /// The base directory's .yarnrc takes precedence over the manifest directory's. An empty
        /// result tells callers to create a new file in the manifest directory when proxies are
        /// set.
        /// </summary>
        private string GetYarnrcFile(string baseDirectory, string manifestFileLocation)
        {
            var yarnrcFile = Path.Combine(baseDirectory, Common.Yarn.ConfigurationFileName);

            if (_fileSystem.FileExists(yarnrcFile))
                return yarnrcFile;

            var manifestFileYarnrcLocation = Path.Combine(manifestFileLocation, Common.Yarn.ConfigurationFileName);
            return _fileSystem.FileExists(manifestFileYarnrcLocation) ? manifestFileYarnrcLocation : string.Empty;
        }
    }
}
