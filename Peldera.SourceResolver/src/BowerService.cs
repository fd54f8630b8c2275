/*
 * Resolves a Bower project's dependency tree by running the bower-dependency-tree command line
 * tool and parsing its text output into rows. Before the tool runs, ResolveDependencyTree may
 * rewrite the project's .bowerrc to add proxy settings from the scan arguments. In partial-results
 * mode it may instead swap an unreachable registry for the default one, and in both cases it
 * restores the saved text afterwards. In partial-results mode the tool runs once per direct
 * dependency from bower.json rather than once for the whole project. Any skipped, failed or thrown
 * step sets a flag that IsPartialResults reports, and that flag lives on the instance until the
 * next resolve call.
 */
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Implements the <see cref="IBowerService" />
    /// </summary>
    public sealed class BowerService : IBowerService
    {
        private static IExtendedLogger Logger { get; } = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matches &amp;, |, ;, &lt;, &gt;, $, backtick, both quote kinds, CR and LF, and a
        /// dependency name, version or resolver containing any of them is never put into a command
        /// line.
        /// </summary>
        private static readonly Regex UnsafeCommandCharacters = new Regex("[&|;<>$`'\"\\r\\n]");

        private readonly IJsonFileParser _jsonFileParser;
        private readonly ICommandLineService _commandLineService;
        private readonly IScanArguments _scanArguments;
        private readonly IFileSystem _fileSystem;
        private readonly IBowerProxyBuilder _proxyBuilder;
        /// <summary>
        /// Set during ResolveDependencyTree when some dependencies could not be resolved, and read
        /// through IsPartialResults. It stays set until the next ResolveDependencyTree call clears
        /// it.
        /// </summary>
        private bool _isPartialResults;

        private const string BowerVersionCommand = "bower --version";
        private const string BowerDependencyTreeRunCommand = "bower-dependency-tree -l error";
        /// <summary>
        /// The code treats a non-zero exit as not installed, and uses this both for the tree tool
        /// and for each .bowerrc resolver.
        /// </summary>
        private const string BowerIsDependencyInstalledCommand = "npm list -g {0}";
        /// <summary>
        /// Matched against the tool's error text to tell a private registry failure apart from
        /// other resolution failures.
        /// </summary>
        private const string BowerPrivateArtifactoryRegexError = "URL sources can't resolve targets";
        private const string RegistryUrl = "http://registry.bower.io";

        /// <summary>
        /// Proxy address for the HEAD probe, with no credentials in it, since credentials go on the
        /// WebProxy separately.
        /// </summary>
        private const string WebProxyHttpUrl = "http://{0}:{1}";

        /// <summary>
        /// Initializes a new instance of the <see cref="BowerService"/> class.
        /// </summary>
        public BowerService(IJsonFileParser jsonFileParser, ICommandLineService commandLineService, IScanArguments scanArguments, IFileSystem fileSystem, IBowerProxyBuilder proxyBuilder)
        {
            _jsonFileParser = jsonFileParser;
            _commandLineService = commandLineService;
            _scanArguments = scanArguments;
            _fileSystem = fileSystem;
            _proxyBuilder = proxyBuilder;
            _isPartialResults = false;
        }

        /// <summary>
        /// Returns parsed tree rows for the project in workingDirectory, and bowerrcFilePath may
        /// name a file that does not exist.
        /// </summary>
        public IReadOnlyCollection<BowerTextTreeRow> ResolveDependencyTree(string workingDirectory, string bowerrcFilePath)
        {
            // The service is a single instance, so the flag is cleared for each manifest.
            _isPartialResults = false;
            // Runs before any .bowerrc change in either mode, so a missing tool throws
            // PrerequisiteException with the file untouched and outside the catch below.
            EnsureBowerDependencyTreeIsInstalled(workingDirectory);

            string packageJsonPath = Path.Combine(workingDirectory, Bower.ManifestFileName);
            string output = string.Empty;

            // When no extra parameters exist, bowerParameters stays null and interpolates as empty
            // text in each command.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.BOWER, out string bowerParameters);

            var proxyConfig = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            // True when at least one of the two URLs was built, and it decides whether .bowerrc is
            // rewritten and later restored.
            bool proxyExists = !string.IsNullOrEmpty(proxyConfig.httpProxy) || !string.IsNullOrEmpty(proxyConfig.httpsProxy);
            string bowerrcContent = string.Empty;

            // A path that does not exist falls back to .bowerrc in the working directory. That
            // fallback may be absent too, and then a proxy causes it to be created.
            if (!_fileSystem.FileExists(bowerrcFilePath))
            {
                bowerrcFilePath = Path.Combine(workingDirectory, Bower.ConfigurationFileName);
            }

            // Adjusts .bowerrc first, then resolves each direct dependency separately, so one
            // failure does not lose the others.
            if (_scanArguments.ShouldResolvePartialResults)
            {
                bool changedRegistry = false;
                try
                {
                    // Check if registry fails & change it if so

                    if (_fileSystem.FileExists(bowerrcFilePath))
                    {
                        // The original text is kept so the finally block can put it back, and it
                        // stays empty when no file existed.
                        bowerrcContent = _fileSystem.ReadFile(bowerrcFilePath);
                        // Probes the registry over HTTP and checks resolvers through npm. A
                        // failure rewrites the file with the default registry, which also carries
                        // the proxies; otherwise only the proxies are added.
                        changedRegistry = RegistryFails(bowerrcFilePath, workingDirectory);

                        if (changedRegistry)
                        {
                            ChangeRegistry(bowerrcFilePath, proxyConfig);
                        }
                        else if (proxyExists)
                        {
                            AppendProxyToBowerrc(bowerrcFilePath, proxyConfig);
                        }
                    }
                    else if (proxyExists)
                    {
                        CreateBowerrcFile(bowerrcFilePath, proxyConfig);
                    }

                    // Parsing happens after .bowerrc is adjusted, and a parse exception lands in
                    // the catch below and marks the results partial.
                    var packageJsonDto = _jsonFileParser.Parse<PackageJsonDto>(packageJsonPath);

                    // Add the main project's dependencies manually to reach the partial results state
                    if (!packageJsonDto.Dependencies.IsNullOrEmpty())
                    {
                        // Outputs for dependencies and devDependencies are appended to one string,
                        // which is parsed as a whole at the end.
                        output += BuildDependencies(packageJsonDto.Dependencies, workingDirectory, bowerParameters);
                    }

                    if (!packageJsonDto.DevDependencies.IsNullOrEmpty())
                    {
                        output += BuildDependencies(packageJsonDto.DevDependencies, workingDirectory, bowerParameters);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception here, including from the registry probe or a file rewrite, is
                    // logged and turns into partial results rather than failing the scan. Output
                    // gathered before the throw is still parsed and returned.
                    Logger.Error($"Failed to retrieve dependencies from file {packageJsonPath} due to an error", ex);
                    _isPartialResults = true;
                }
                finally
                {
                    // Restores .bowerrc whenever it may have been rewritten or created, even after
                    // an exception.
                    if (changedRegistry || proxyExists)
                    {
                        _fileSystem.RestoreContent(bowerrcFilePath, bowerrcContent);
                    }
                }
            }
            else if (proxyExists)
            {
                // Full mode with a proxy saves the original text, then adds proxy fields to the
                // existing file, or creates one when none exists.
                if (_fileSystem.FileExists(bowerrcFilePath))
                {
                    bowerrcContent = _fileSystem.ReadFile(bowerrcFilePath);
                    AppendProxyToBowerrc(bowerrcFilePath, proxyConfig);
                }
                else
                {
                    CreateBowerrcFile(bowerrcFilePath, proxyConfig);
                }
            }

            if (!_scanArguments.ShouldResolvePartialResults)
            {
                // For extra parameters --x this gives bower-dependency-tree -l error --x, run once
                // over the whole project.
                string command = $"{BowerDependencyTreeRunCommand} {bowerParameters}";

                ProcessOutput processOutput = _commandLineService.ExecuteCommand(workingDirectory, command, true);
                // Restoring comes before the exit code check, so the file is put back even when
                // the command fails and throws below.
                if (proxyExists)
                {
                    _fileSystem.RestoreContent(bowerrcFilePath, bowerrcContent);
                }

                if (processOutput.ExitCode != 0)
                {
                    // The helper only builds the exception, and this line throws it.
                    throw ParseResolveDependencyTreeCommandError(processOutput);
                }

                output = processOutput.Output;
            }

            // In partial mode output may be empty when nothing resolved, and it is parsed all the
            // same.
            return BowerTextTreeRow.ParseBowerDependencyTreeOutput(output);
        }

        /// <summary>
        /// Runs the tree tool once per dependency as name#version plus the extra parameters, and
        /// concatenates the successful outputs. A flagged name or version, or a non-zero exit,
        /// skips that dependency and sets the partial-results flag. Exceptions from ExecuteCommand
        /// are not caught here and reach the caller's catch.
        /// </summary>
        private string BuildDependencies(Dictionary<string, string> dependenciesDictionary, string workingDirectory, string bowerAdditionalParameters)
        {
            string output = string.Empty;
            foreach (var (name, specificVersion) in dependenciesDictionary)
            {
                var versionSource = specificVersion;
                // Keeps the text after the last #. A key lib with value owner/lib#^1.2.3 yields
                // ^1.2.3, so the command gets lib#^1.2.3, while a plain ^1.2.3 stays unchanged.
                versionSource = versionSource.Split("#")[^1];
                versionSource = versionSource.Split("#")[^1];

                if (!IsSafeCommandArgument(name) || !IsSafeCommandArgument(versionSource))
                {
                    _isPartialResults = true;
                    continue;
                }

                string command = $"{BowerDependencyTreeRunCommand} {name}#{versionSource} {bowerAdditionalParameters}";

                ProcessOutput processOutput = _commandLineService.ExecuteCommand(workingDirectory, command, true);

                if (processOutput.ExitCode == 0)
                {
                    // A newline before each output keeps chunks from separate runs on separate
                    // lines.
                    output += '\n' + processOutput.Output;
                }
                else
                {
                    _isPartialResults = true;
                }
            }

            return output;
        }

        /// <summary>
        /// True for null, or for text with none of the characters in UnsafeCommandCharacters.
        /// </summary>
        private static bool IsSafeCommandArgument(string value)
        {
            return value == null || !UnsafeCommandCharacters.IsMatch(value);
        }

        public bool IsPartialResults()
        {
            return _isPartialResults;
        }

        /// <summary>
        /// Gets the type of the dependency.
        /// </summary>
        public DependencyType DependencyType => DependencyType.BOWER;

        /// <summary>
        /// Check whether Bower is installed on current machine.
        /// </summary>
        public bool IsInstalled()
        {
            // True only when bower --version runs successfully.
            return _commandLineService.IsCommandSuccessfullyExecuted(BowerVersionCommand);
        }

        /// <summary>
        /// Ensure that bower-dependency-tree is installed on the machine.
        /// </summary>
        private void EnsureBowerDependencyTreeIsInstalled(string workingDirectory)
        {
            // Checks the global npm listing for the tree tool, and a non-zero exit throws
            // PrerequisiteException carrying the command's error and output.
            string command = string.Format(BowerIsDependencyInstalledCommand, "bower-dependency-tree");
            ProcessOutput processOutput = _commandLineService.ExecuteCommandAndReadOutputFile(workingDirectory, command);

            if (processOutput.ExitCode != 0)
            {
                throw new PrerequisiteException("Failed to install bower dependency tree", ResolvingModuleType.Bower, command, processOutput.Error, processOutput.Output);
            }
        }

        private static Exception ParseResolveDependencyTreeCommandError(ProcessOutput processOutput)
        {
            // Error text matching the private registry message maps to
            // PrivateArtifactoryInaccessibleException, and every other failure maps to
            // InstallDependenciesFailureException.
            if (Regex.Match(processOutput.Error, BowerPrivateArtifactoryRegexError).Success)
            {
                return new PrivateArtifactoryInaccessibleException("Failed to resolve bower dependencies - URL sources can't resolve targets",
                    resolvingModuleType: ResolvingModuleType.Bower, BowerDependencyTreeRunCommand, processOutput.Error, output: processOutput.Output)
                {
                    Command = BowerDependencyTreeRunCommand,
                    Error = processOutput.Error,
                    Output = processOutput.Output
                };
            }

            return new InstallDependenciesFailureException("Failed to resolve bower dependencies", resolvingModuleType: ResolvingModuleType.Bower, BowerDependencyTreeRunCommand, processOutput.Error, output: processOutput.Output);
        }

        /// <summary>
        /// Checks whether the registry is unreachable or one of its resolvers is not installed.
        /// </summary>
        /// <param name="registryFilePath">.bowerrc file path</param>
        /// <returns>Whether the registry is unreachable or one of its resolvers is not installed.</returns>
        private bool RegistryFails(string registryFilePath, string workingDirectory)
        {
            // Returns true at the first failing check, testing the registry before the resolvers.
            // A file with neither a registry nor resolvers counts as working, and a file with only
            // resolvers skips the HTTP probe.
            var registryJson = _jsonFileParser.Parse<BowerRegistryJsonDto>(registryFilePath);
            if (registryJson.Registry != null && RegistryIsUnreachable(registryJson.Registry))
            {
                return true;
            }

            if (registryJson.Resolvers == null)
            {
                return false;
            }

            return !ResolversAreInstalled(registryJson.Resolvers, workingDirectory);
        }

        private bool RegistryIsUnreachable(string url)
        {
            // Sends a HEAD request with a 15 second timeout, through the scan's proxy when one is
            // set, taking the HTTPS entry before the HTTP one.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 15000;
            request.Method = "HEAD";

            var proxy = _proxyBuilder.GetProxyForRegistry(_scanArguments.Proxies);
            if (proxy != null)
            {
                WebProxy webProxy = new WebProxy();
                Uri newProxyURI = new Uri(string.Format(WebProxyHttpUrl, proxy.Host, proxy.Port));
                webProxy.Address = newProxyURI;
                // Credentials are attached only when both user and password are set, matching the
                // rule in BuildProxyUrl.
                if (!string.IsNullOrEmpty(proxy.User) && !string.IsNullOrEmpty(proxy.Password))
                {
                    webProxy.Credentials = new NetworkCredential(proxy.User, proxy.Password);
                }
                request.Proxy = webProxy;
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // A response with any status other than 200 counts as unreachable.
                    return response.StatusCode != HttpStatusCode.OK;
                }
            }
            catch (WebException ex)
            {
                // A WebException whose message mentions 302 counts as reachable, and any other
                // WebException, a timeout included, counts as unreachable. Other exception types
                // propagate to the catch in ResolveDependencyTree.
                if (ex.Message.Contains("302"))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Checks if a resolver is installed. If it's not, it will not work and we should change the registry.
        /// </summary>
        /// <param name="resolvers">Resolver list</param>
        /// <returns>Whether all the resolvers are installed</returns>
        private bool ResolversAreInstalled(IList<string> resolvers, string workingDirectory)
        {
            // Stops at the first resolver that has flagged characters or exits non-zero, and an
            // empty list counts as all installed.
            foreach (string resolver in resolvers)
            {
                if (!IsSafeCommandArgument(resolver))
                {
                    return false;
                }

                string command = string.Format(BowerIsDependencyInstalledCommand, resolver);
                ProcessOutput processOutput = _commandLineService.ExecuteCommandAndReadOutputFile(workingDirectory, command);
                if (processOutput.ExitCode != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces .bowerrc file registry to http://registry.bower.io ,if modified registry points to an unreachable one.
        /// </summary>
        /// <param name="bowerrcFile">.bowerrc file path</param>
        private void ChangeRegistry(string bowerrcFile, (string httpProxy, string httpsProxy) proxies)
        {
            // Other fields read from the file are kept, the registry is replaced by the default,
            // and resolvers are dropped so the rewritten file no longer names them.
            var json = _fileSystem.ReadFile(bowerrcFile);
            var registryJson = JsonConvert.DeserializeObject<BowerRegistryJsonDto>(json);
            registryJson.Registry = RegistryUrl;
            registryJson.Resolvers = null;
            CreateBowerrcFile(bowerrcFile, proxies, registryJson);
        }

        private void AppendProxyToBowerrc(string bowerrcFile, (string httpProxy, string httpsProxy) proxies)
        {
            // Re-reads the file and writes it back through the DTO with the proxy fields set.
            var json = _fileSystem.ReadFile(bowerrcFile);
            var registryJson = JsonConvert.DeserializeObject<BowerRegistryJsonDto>(json);
            CreateBowerrcFile(bowerrcFile, proxies, registryJson);
        }

        private void CreateBowerrcFile(string bowerrcFile, (string httpProxy, string httpsProxy) proxies, BowerRegistryJsonDto registryJson = null)
        {
            // With no DTO a new one is made, so only the proxy values are set in what gets
            // written.
            registryJson ??= new BowerRegistryJsonDto();
            // Each proxy field is set only when its URL is non-empty, so a value already in the
            // DTO stays when that proxy is absent.
            if (!string.IsNullOrEmpty(proxies.httpProxy))
            {
                registryJson.Proxy = proxies.httpProxy;
            }

            if (!string.IsNullOrEmpty(proxies.httpsProxy))
            {
                registryJson.HttpsProxy = proxies.httpsProxy;
            }

            // File.CreateText creates or truncates the file, so the serialized DTO replaces all
            // previous content.
            using (StreamWriter sw = File.CreateText(bowerrcFile))
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(sw, registryJson);
                sw.Close();
            }
        }
    }
}
