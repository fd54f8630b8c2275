/*
 * Turns each incoming manifest configuration into prepared Maven CLI arguments and sends them to
 * the output port. Init must be called first, because it subscribes the handler to the input port.
 * For a Maven manifest, the handler records it in the scan context, checks that Maven is
 * installed, and, when proxies are configured, writes them into a Maven settings file. It then
 * builds the CLI arguments and registers cleanup actions in the context. Those actions delete the
 * CLI output file and put the settings file back as it was. The original settings text is captured
 * before the file is overwritten, and the restore closure relies on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Peldera.Common;
using MavenSettingsXmlDTO = Peldera.Common.DTO.MavenSettingsXmlDTO;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Services;
using DependencyType = Peldera.SourceResolver.DependencyType;

namespace Peldera.SourceResolver.DependencyManagerServices.Maven
{
    /// <summary>
    /// Prepares the execution of the Maven CLI
    /// </summary>
    public sealed class MavenActivator<TContext> : IPipelineStep<ManifestResolvingConfiguration, TContext> where TContext : IScanContext
    {
        /// <summary>
        /// Receives the prepared CLI arguments, or an Ignored value, for every payload handled.
        /// </summary>
        private readonly IOutputPort<DependencyCommandArguments<MavenResolution.MavenCli>, TContext> _outputPort;
        private readonly IScanArguments _scanArguments;
        private readonly IInstalledToolsValidator _installedToolsValidator;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly IMavenProxyBuilder _proxyBuilder;

        public MavenActivator(IOutputPort<DependencyCommandArguments<MavenResolution.MavenCli>, TContext> outputPort,
            IScanArguments scanArguments,
            IInstalledToolsValidator installedToolsValidator,
            IExtendedLogger logger,
            IFileSystem fileSystem,
            IMavenProxyBuilder proxyBuilder)
        {
            _outputPort = outputPort;
            _scanArguments = scanArguments;
            _installedToolsValidator = installedToolsValidator;
            _logger = logger;
            _fileSystem = fileSystem;
            _proxyBuilder = proxyBuilder;
        }

        /// <summary>
        /// Nothing is processed until this subscription is made.
        /// </summary>
        public Task Init(IInputPort<ManifestResolvingConfiguration, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload)
        {
            // The work runs inside a span named after this class. payload.Process calls
            // PrepareMavenCliExecution, and its result is sent on whether or not it holds
            // arguments.
            return _logger.CaptureSpan(nameof(MavenActivator<TContext>),
                () => _outputPort.SendAsync(payload.Process<DependencyCommandArguments<MavenResolution.MavenCli>>(PrepareMavenCliExecution)));
        }

        private OptionalValue<DependencyCommandArguments<MavenResolution.MavenCli>> PrepareMavenCliExecution(
            ManifestResolvingConfiguration value, TContext context)
        {
            // The manifest is recorded and the nested scope is opened before the ignore check, so
            // ignored and non-Maven manifests are registered too.
            context.AddManifestFile(value.ManifestFileRelativePath, MavenResolution.ManifestFileContextKey);
            context.CreateNewNestedScope("MavenCli");

            // Returning here leaves every settings file untouched and registers no cleanup.
            if (value.IsIgnored || value.ResolveOptions.DependencyType != DependencyType.MAVEN)
            {
                return OptionalValue<DependencyCommandArguments<MavenResolution.MavenCli>>.Ignored;
            }

            // The failure carries the MavenNotAvailable status for the Maven module type.
            if(!_installedToolsValidator.IsAvailableFor<MavenActivator<TContext>>(DependencyType.MAVEN, this))
            {
                throw new PrerequisiteException("Maven is not available", ResolvingModuleType.Maven, DependencyResolverStatus.MavenNotAvailable);
            }

            // The cast depends on the options being Maven options; the DependencyType check above
            // is what selects this case.
            var mavenResolveOptions = (IMavenResolveOptions)value.ResolveOptions;
            var pathSettingsFile = mavenResolveOptions.ConfigFileFullPath;
            // Stays empty when there are no proxies. The restore closure below captures this
            // value.
            var originalSettingsFileContent = string.Empty;
            var hasProxies = !_scanArguments.Proxies.IsNullOrEmpty();

            if (hasProxies)
            {
                // With no configured settings file, "settings" is written next to the manifest,
                // using the file name from Peldera.Common.Maven.ConfigurationFileName.
                pathSettingsFile = mavenResolveOptions.ConfigFileFullPath.IsNullOrEmpty()
                    ? Path.Combine(context.ProjectPath, Path.GetDirectoryName(value.ManifestFileRelativePath) ?? "",
                        Peldera.Common.Maven.ConfigurationFileName)
                    : mavenResolveOptions.ConfigFileFullPath;
                // The current text is read before HandleProxies overwrites the file, so it can be
                // written back later. A missing file gives an empty string, which later means the
                // file is deleted instead.
                originalSettingsFileContent =
                    _fileSystem.FileExists(pathSettingsFile) ? _fileSystem.ReadFile(pathSettingsFile) : string.Empty;
                var xmlProxies = _proxyBuilder.GetProxy(_scanArguments.Proxies);
                
                HandleProxies(pathSettingsFile, originalSettingsFileContent, xmlProxies);
            }
            
            // When no extra arguments are set for MAVEN, TryGetValue leaves
            // additionalInstallationParameters null.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.MAVEN, out var additionalInstallationParameters);
            // The working directory is the manifest's folder under the project path; for example,
            // ProjectPath "/src" and manifest "app/pom.xml" give "/src/app".
            var args = MavenResolution.BuildArgs<MavenResolution.MavenCli>(
                Path.Combine(context.ProjectPath, Path.GetDirectoryName(value.ManifestFileRelativePath) ?? ""),
                pathSettingsFile, value.ManifestFileRelativePath, additionalInstallationParameters);

            // The key includes the manifest path, so each manifest gets one output-file cleanup.
            // GetOrAddContextValue keeps the first registration if the same manifest comes again.
            context.GetOrAddContextValue($"MavenActivator_{value.ManifestFileRelativePath}_OUTPUT",
                () => new Disposable(() =>
                {
                    if (File.Exists(args.OutputFilePath))
                    {
                        File.Delete(args.OutputFilePath);
                    }
                }, _logger));
            
            // always register to delete them to avoid any modification of the source projects
            context.GetOrAddContextValue($"MavenActivator_{pathSettingsFile}",
                () => new Disposable(() =>
                {
                    // hasProxies is captured, so without proxies this action does nothing and the
                    // settings file is left as it was.
                    if (hasProxies)
                    {
                        RestoreSettingsXmlFile(pathSettingsFile, originalSettingsFileContent);
                    }
                }, _logger));
            
            return args.AsOptional();
        }

        /// <summary>
        /// An empty original gives a new settings document holding only the proxies; otherwise the
        /// proxies are merged into the existing document.
        /// </summary>
        private static void HandleProxies(string pathSettingsFile, string originalSettingsFileContent, IEnumerable<MavenSettingsXmlDTO.Proxy> xmlProxies)
        {
            var mavenSettingsXml = originalSettingsFileContent.IsNullOrEmpty()
                ? CreateSettingsXml(xmlProxies) : AppendProxyToSettingsXml(originalSettingsFileContent, xmlProxies);

            WriteSettingsXmlFile(pathSettingsFile, mavenSettingsXml);
        }

        /// <summary>
        /// Existing settings and proxies are kept and the new proxies are appended after them. If
        /// the original text cannot be deserialized, the exception is caught and a new document
        /// holding only the new proxies is written instead; the original text is still restored
        /// later.
        /// </summary>
        private static MavenSettingsXmlDTO.Settings AppendProxyToSettingsXml(string originalFileSettingsContent, IEnumerable<MavenSettingsXmlDTO.Proxy> proxies)
        {
            MavenSettingsXmlDTO.Settings mavenSettingsXml;
            
            try
            {
                var serializer = new XmlSerializer(typeof(MavenSettingsXmlDTO.Settings));
                using var reader = new StringReader(originalFileSettingsContent);
                mavenSettingsXml = (MavenSettingsXmlDTO.Settings) serializer.Deserialize(reader) ?? CreateSettingsXml(proxies);
                // These containers are created when the file has no proxies element, so the Add
                // calls below have a list to add to.
                mavenSettingsXml.Proxies ??= new MavenSettingsXmlDTO.Proxies();
                mavenSettingsXml.Proxies.Proxy ??= new List<MavenSettingsXmlDTO.Proxy>();
            
                foreach (var proxy in proxies)
                {
                    mavenSettingsXml.Proxies.Proxy.Add(proxy);
                }
            }
            catch(Exception)
            {
                mavenSettingsXml = CreateSettingsXml(proxies);
            }

            return mavenSettingsXml;
        }

        /// <summary>
        /// Builds a settings document whose only content is the given proxies.
        /// </summary>
        private static MavenSettingsXmlDTO.Settings CreateSettingsXml(IEnumerable<MavenSettingsXmlDTO.Proxy> proxies)
        {
            var mavenSettingsXml = new MavenSettingsXmlDTO.Settings
            {
                Proxies = new MavenSettingsXmlDTO.Proxies()
            };
            mavenSettingsXml.Proxies.Proxy = new List<MavenSettingsXmlDTO.Proxy>();
            
            foreach (var proxy in proxies)
            {
                mavenSettingsXml.Proxies.Proxy.Add(proxy);
            }

            return mavenSettingsXml;
        }

        /// <summary>
        /// StreamWriter creates the file or replaces its content, and the serializer writes the
        /// whole document into it.
        /// </summary>
        private static void WriteSettingsXmlFile(string pathSettingsFile, MavenSettingsXmlDTO.Settings mavenSettingsXml)
        {
            var serializer = new XmlSerializer(typeof(MavenSettingsXmlDTO.Settings));
            using StreamWriter writer = new StreamWriter(pathSettingsFile);
            serializer.Serialize(writer, mavenSettingsXml);
            writer.Close();
        }

        /// <summary>
        /// Empty original content means this class created the file, so the file is deleted.
        /// Otherwise the saved text replaces the version that holds the proxies.
        /// </summary>
        private void RestoreSettingsXmlFile(string pathSettingsFile, string originalFileSettingsContent)
        {
            if (string.IsNullOrEmpty(originalFileSettingsContent))
            {
                _fileSystem.DeleteFile(pathSettingsFile);
                return;
            }
            
            Ensure.NotNullOrEmpty(nameof(pathSettingsFile), pathSettingsFile);
            //we should do a *blocking* write; HOWEVER, we also want it to be during the first phase of `Dispose`
            //.NET Streams don't provide a clean way to do this that I know of, so we resort to just using `File`,
            //which gives us *blocking* access to the file location
            using var writer = File.CreateText(pathSettingsFile);
            writer.Write(originalFileSettingsContent);
            writer.Close();
        }
    }
}
