/*
 * Runs the command-line tool: it parses arguments into a configuration, sets up logging, then
 * builds an Autofac container and runs one of three modes. The modes are offline local resolution,
 * upload of a saved resolution file, or an online scan, and the last two share a cloud step. Every
 * failure path and every build-breaking result ends in BypassExitCode, which ends the process with
 * a specific exit code, or with 0 when the configuration asks to override it. The static _logger
 * is set by InitLogger and must exist before LogToolInfo and RunLogic, which call it without null
 * checks.
 */
using Autofac;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Autofac.Extensions;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication.Mvc.Autofac;
using Peldera.SastCorrelationInfra;
using Peldera.SourceResolver;
using Peldera.SourceResolver.UserManagement;
using ScaAppClient;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.ReportExporter;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaResolver.Configuration;
using ScaResolver.CommandLineArgs;
using ScaResolver.ScanExecutor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Infra;
using Serilog.Core;
using Serilog.Events;
using ExecutionMode = ScaResolver.Configuration.ExecutionMode;
using System.IO;
using ScaAppClient.Exceptions;
using CommandLine;

namespace ScaResolver
{
    public static class Program
    {
        /// <summary>
        /// Null until InitLogger runs, so code that can run before that, or after InitLogger itself
        /// fails, must use it with the ?. operator.
        /// </summary>
        private static IExtendedLogger _logger;

        public static void Main(string[] args)
        {
            ScaResolverConfiguration options;

            try
            {
                options = CliConfigurationProvider.GenerateExecutionOptions(args);
            }
            catch (OperationCanceledException)
            {
                // Parsing failed before any configuration exists, so null is passed and the real
                // ParsingError code is used; no override can apply yet.
                BypassExitCode(null, (int) ErrorCodes.ParsingError);

                return;
            }
            catch (ArgumentException e)
            {
                // The argument error's message goes straight to the console because no logger has
                // been created at this point.
                Console.WriteLine(e.Message);

                BypassExitCode(null, (int) ErrorCodes.ParsingError);

                return;
            }
                
            try
            {
                // Order matters: InitLogger sets _logger, which LogToolInfo and RunLogic then call
                // directly.
                InitLogger(options);
                LogToolInfo(args, options);
                RunLogic(options).Await();
            }
            catch (Exception e)
            {
                // Errors that escape RunLogic's own handlers, or that come from logger setup, land
                // here; _logger may still be null if InitLogger threw, hence the ?. call.
                Console.WriteLine($"An unexpected error occured: {e.Message}");
                _logger?.Debug(e.StackTrace);
                BypassExitCode(options, (int) ErrorCodes.InternalError);
            }
        }

        /// <summary>
        /// Ends the process. A null config, as after a parse failure, never overrides. With
        /// BypassExitCode set, every error path exits 0 after a warning; for example, a threshold
        /// breach that would give ExceededVulnerabilitySeverityThreshold exits 0 instead.
        /// Environment.Exit does not return, so the caller's later lines never run.
        /// </summary>
        private static void BypassExitCode(ScaResolverConfiguration config, int exitCode)
        {
            if (config is {BypassExitCode: true})
            {
                _logger?.Warning("Exit code overriden!");
                Console.WriteLine("\nExit code overriden!");
                Environment.Exit(0);
            }
            else
            {
                Environment.Exit(exitCode);
            }
        }

        /// <summary>
        /// Picks the mode's executor from a container built for that mode; any mode other than
        /// Offline or Upload takes the online path. Each exception type maps to its own exit code,
        /// and ScanExecutionException supplies its own ErrorCode.
        /// </summary>
        private static async Task RunLogic(ScaResolverConfiguration opts)
        {
            try
            {
                var container = CreateContainer(opts, opts.Mode);
                switch (opts.Mode)
                {
                    case ExecutionMode.Offline:
                        await RunOfflineLogic(container, opts);
                        break;
                    case ExecutionMode.Upload:
                        await RunUploadLogic(container, opts);
                        break;
                    default:
                        await RunOnlineLogic(container, opts);
                        break;
                }
            }
            catch (UnexpectedAuthenticationResponseException ex)
            {
                _logger.Error($"Error while trying to authenticate: {ex.StackTrace}");
                _logger.Debug(ex.StackTrace);
                BypassExitCode(opts, (int) ErrorCodes.AuthenticationFailure);
            }
            catch (AuthenticationFailedException ex)
            {
                _logger.Error($"Error while trying to authenticate: {ex.Message}");
                _logger.Debug(ex.StackTrace);
                BypassExitCode(opts, (int) ErrorCodes.AuthenticationFailure);
            }
            catch (ScanExecutionException ex)
            {
                _logger.Error(ex.Message, ex);
                _logger.Debug(ex.StackTrace);
                BypassExitCode(opts, (int) ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.Error($"Scan failed: {ex.Message}");
                _logger.Debug(ex.StackTrace);
                BypassExitCode(opts, (int) ErrorCodes.InternalError);
            }
        }

        private static async Task RunOnlineLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            // With cloud analysis disabled, no credentials are made and null is passed to the
            // executor.
            var scaCredentials = opts.DisableEvidenceCloudAnalysis ? null : CreateAccessControlCredentials(opts);
            var scanExecutor = container.Resolve<CloudScanExecutor>();
            _logger.Info($"Starting scan from: {opts.ScanPath}");
            var reportResult = await scanExecutor.ScanProjectAsync(opts.ProjectName, opts.ScanPath, GenerateScanArguments(opts),
                scaCredentials, opts.ScaAppUrl, opts.SaveEvidencePath, opts.DisableEvidenceCloudAnalysis,
                opts.NoUploadManifest, new SastScanArguments
                {
                    SastUserName = opts.SastUserName,
                    SastPassword = opts.SastPassword,
                    SastServer = opts.SastServer,
                    SastProjectId = opts.SastProjectId,
                    SastProjectName = opts.SastProjectName
                }, CliConfigurationProvider.GetScaResolverVersion());
            // The online result then goes through the same cloud checks as an upload.
            await RunCloudLogic(container, reportResult, opts);
        }

        private static async Task RunOfflineLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            var scanExecutor = container.Resolve<OfflineScanExecutor>();
            _logger.Info($"Starting scan from: {opts.ScanPath}");
            var result = await scanExecutor.ScanProject(opts.ScanPath, opts.ResolverResultPath, GenerateScanArguments(opts));
            _logger.Info($"Scan Id: {result.ScanId}");
            // A status other than Done exits here with InternalError, or 0 if overridden, so the
            // summary below is printed only for finished scans.
            if (result.ScanStatusCode != ScanStatusCode.Done)
            {
                _logger.Info($"Scan was not successful with status: {result.ScanStatusCode}");
                BypassExitCode(opts, (int) ErrorCodes.InternalError);
            }

            PrintScanSummary(result, opts);
            // The resolver result file message is shown only when a path was given.
            if (!opts.ResolverResultPath.IsNullOrWhitespace())
            {
                Console.WriteLine($"Resolved packages information was saved in the {opts.ResolverResultPath} file.");
            }
        }

        private static async Task RunUploadLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            // Unlike the online path, credentials are always built here.
            var scaCredentials = CreateAccessControlCredentials(opts);
            var scanExecutor = container.Resolve<CloudScanExecutor>();
            // The source logged is the saved resolver result file, which is uploaded in place of
            // scanning a directory.
            _logger.Info($"Starting scan from: {opts.ResolverResultPath}");
            var reportResult = await scanExecutor.UploadScanFromFileAsync(opts.ProjectName, opts.ScaAppUrl, 
                opts.ManifestsPath, opts.ResolverResultPath,
                new SastScanArguments
                {
                    SastUserName = opts.SastUserName,
                    SastPassword = opts.SastPassword,
                    SastServer = opts.SastServer,
                    SastProjectId = opts.SastProjectId,
                    SastProjectName = opts.SastProjectName
                }, scaCredentials, CliConfigurationProvider.GetScaResolverVersion());
            await RunCloudLogic(container, reportResult, opts);
        }

        private static async Task RunCloudLogic(IComponentContext container, ScaAppResult reportResult, ScaResolverConfiguration opts)
        {
            _logger.Info($"Scan Id: {reportResult.ScanId}");
            // As in offline mode, an unfinished scan exits before any warnings, summary or
            // reports.
            if (reportResult.ScanStatusCode != ScanStatusCode.Done)
            {
                _logger.Info($"Scan was not successful with status: {reportResult.ScanStatusCode}");
                BypassExitCode(opts, (int) ErrorCodes.InternalError);
            }

            PrintRiskReportWarnings(reportResult.RiskReportWarnings);

            PrintScanSummary(reportResult, opts);

            var reportExporter = container.Resolve<IRiskReportExporter>();
            // Reports are downloaded before the policy and threshold checks, so they are saved
            // even when one of those checks then ends the process.
            await reportExporter.DownloadRiskReports(reportResult.ScanId, opts.ProjectName, opts.ReportPath, opts.ReportType, 
                opts.ReportContent, opts.ReportExtension);

            // Policies are checked first: if both a breaking policy and the threshold are
            // violated, the process exits with BreakBuild and the threshold check never runs. A
            // true result also means PolicyEvaluation is non-null for the filter below.
            if (PolicyViolationCalculator.ShouldBreakBuild(reportResult.PolicyEvaluation))
            {
                var violatedPolicies = reportResult.PolicyEvaluation.Where(p => p.IsViolated && (p.Actions?.BreakBuild ?? false)).ToList();
                // One policy gives "Policy violated! ... defined policy", and two or more give
                // "Policies violated! ... defined policies"; ToPascalCase only capitalises the
                // single word.
                var ending = violatedPolicies.Count() > 1 ? "policies" : "policy";
                _logger.Warning($"{RestSharp.Extensions.StringExtensions.ToPascalCase(ending, CultureInfo.InvariantCulture)} violated! Scan indicates your project is violating defined {ending} with breaking build");
                foreach (var policyViolation in violatedPolicies)
                {
                    _logger.Warning($"{policyViolation.Name} violated!");
                }
                BypassExitCode(opts, (int) ErrorCodes.BreakBuild);
            }
            
            // Compares the summary's counts with the configured threshold; ScanRiskCalculator
            // decides how the levels compare.
            if (ScanRiskCalculator.IsThresholdExceeded(reportResult.RiskReportSummary, opts.SeverityThreshold))
            {
                _logger.Warning(
                    $"Threshold exceeded! Scan indicates your project has vulnerabilities with severity {opts.SeverityThreshold}, " +
                    $"exceeding your predefined threshold." +
                    $"Review report for more detailed information");
                BypassExitCode(opts, (int) ErrorCodes.ExceededVulnerabilitySeverityThreshold);
            }
        }

        private static ScanArguments GenerateScanArguments(ScaResolverConfiguration opts)
        {
            // Some flags are fixed for this tool: dependencies are always resolved locally,
            // partial results are not resolved, and the new tree structure is not used.
            return new ScanArguments
            {
                ShouldResolveDependenciesLocally = true,
                ExcludePatterns = new ScanFilePattern(opts.ExcludePatterns),
                ShouldResolvePartialResults = false,
                IgnoreDevDependencies = opts.IgnoreDevDependencies,
                ProjectRelativePathsToPythonVersionsMapping = opts.PythonVersion == null
                    ? new Dictionary<string, PythonVersion>()
                    : new Dictionary<string, PythonVersion>{
                        {"*", opts.PythonVersion.Value}
                    },
                ExtractArchives = opts.ExtractArchives,
                ExtractDepth = opts.ExtractDepth,
                AdditionalScanArguments = opts.AdditionalScanArguments,
                GradleDevDependenciesScopes = opts.GradleDevDependenciesScopes,
                GradlePluginDependenciesScopes = opts.GradlePluginDependenciesScopes,
                GradleIncludedScopes = opts.GradleIncludeScopes,
                GradleExcludedScopes = opts.GradleExcludedScopes,
                GradleModulesToIgnore = opts.GradleModulesToIgnore,
                GradleModulesToInclude = opts.GradleModulesToInclude,
                ShouldUseNewTreeStructure = false,
                Proxies = opts.Proxies
            };
        }

        private static void PrintRiskReportWarnings(IReadOnlyCollection<RiskReportWarningDto> riskReportWarnings)
        {
            // A null or empty warning collection prints nothing.
            if (riskReportWarnings.IsNullOrEmpty())
            {
                return;
            }
            foreach (var warning in riskReportWarnings)
            {
                // Each warning is logged once, with its code and affected files attached as extra
                // data rather than in the message text.
                _logger.Warning($"Scan warning: {warning.WarningCode}", extraData: new {WarningCode = warning.WarningCode, AffectedFiles = warning.AffectedFiles});
            }
        }

        /// <summary>
        /// Only the cloud-analysis flag and the evidence path are read from opts, so the narrower
        /// IMultiSourceConfiguration is enough.
        /// </summary>
        private static void PrintScanSummary(ScaAppResult result, IMultiSourceConfiguration opts)
        {
            var summary = result.RiskReportSummary;
            var policies = result.PolicyEvaluation;
            Console.WriteLine();
            Console.WriteLine();
            // The summary block, including violated policies, is printed only when the result has
            // a risk summary; the three notes after it do not depend on that.
            if (summary != null)
            {
                Console.WriteLine("####################### Scan Summary #######################");
                Console.WriteLine($"Dependencies Found :\t\t\t{summary.TotalPackages} (from which {summary.DirectPackages} are direct)");
                Console.WriteLine();
                Console.WriteLine($"High severity vulnerabilities:\t\t{summary.HighVulnerabilityCount}");
                Console.WriteLine($"Medium severity vulnerabilities:\t{summary.MediumVulnerabilityCount}");
                Console.WriteLine($"Low severity vulnerabilities:\t\t{summary.LowVulnerabilityCount}");

                if (policies.Any(p => p.IsViolated))
                {
                    Console.WriteLine();
                    Console.WriteLine("Violated policies found:");
                    Console.WriteLine();
                    foreach (var violatedPolicy in policies.Where(p => p.IsViolated))
                    {
                        // Each violated policy gets one line with the names of its violated rules
                        // joined by commas; for example, policy P with rules R1 and R3 violated
                        // prints "P:", two tabs, then "R1, R3".
                        Console.WriteLine(violatedPolicy.Name + ":\t\t" + string.Join(", ", violatedPolicy.Rules.Where(r => r.IsViolated).Select(r => r.Name)));
                    }
                }

                Console.WriteLine("############################################################");
            }

            if (opts.DisableEvidenceCloudAnalysis)
            {
                Console.WriteLine("Resolved packages were not analyzed in the cloud, omit the '-l/--disable-cloud-analysis' flag " +
                                  "to perform the analysis.");
            }

            if (!opts.SaveEvidencePath.IsNullOrWhitespace())
            {
                Console.WriteLine($"Resolved packages information was saved in the {opts.SaveEvidencePath} file.");
            }

            if (!result.RiskReportUrl.IsNullOrWhitespace())
            {
                Console.WriteLine($"Full report available at: {result.RiskReportUrl}");
            }
        }

        private static AccessControlCredentials CreateAccessControlCredentials(ScaResolverConfiguration opts)
        {
            return new AccessControlCredentials(opts.Username, opts.Password, opts.Account);
        }

        /// <summary>
        /// Offline mode registers only its own executor on top of the shared services. Every other
        /// mode adds the SCA app client, the SAST providers, CloudScanExecutor and microservice
        /// communication. The parameter is the full options object seen through its
        /// client-configuration interface.
        /// </summary>
        private static ILifetimeScope CreateContainer(IScaAppClientConfiguration scaAppClientConfiguration, ExecutionMode mode)
        {
            var builder = new ContainerBuilder();

            if (mode == ExecutionMode.Offline)
            {
                builder.RegisterType<OfflineScanExecutor>();
            }
            else
            {
                builder.RegisterModule(new ScaAppClientRegistrar(scaAppClientConfiguration));
                builder.RegisterType<ScaAppClient.ScaAppClient>().As<IScaAppClient>();

                builder.Register(_ => LogManager.GetLogger(typeof(SastServerProvider))).AsImplementedInterfaces();
                builder.RegisterModule(new SastProviderRegistrar());
                builder.Register(_ => new SastClientConfiguration
                {
                    OldResultsThresholdMinutes = scaAppClientConfiguration.OldResultsThresholdMinutes
                }).As<ISastClientConfiguration>().SingleInstance();
                // The SAST provider takes its old-results threshold from the single registered
                // SastClientConfiguration and turns the minutes into a TimeSpan; for example, 60
                // becomes one hour.
                builder.Register(ctx => new SastServerProvider(ctx.Resolve<IClientsProvider>(), LogManager.GetLogger(typeof(SastServerProvider)), 
                    TimeSpan.FromMinutes(ctx.Resolve<ISastClientConfiguration>().OldResultsThresholdMinutes))).As<ISastServerProvider>().SingleInstance();
                builder.RegisterType<CloudScanExecutor>();
                builder.RegisterMicroserviceCommunication();
            }

            builder.RegisterModule<SourceResolverRegistrar>();
            builder.RegisterType<DefaultContextProvider>().As<ISourceResolverContextProvider>().SingleInstance();
            builder.RegisterType<DefaultPermissionsManager>().As<IPermissionsManager>().SingleInstance();

            builder.RegisterType<SourceResolver>().As<ISourceResolver>().SingleInstance();

            builder.RegisterExtendedLoggerModule();
            // Components that ask for a CancellationToken get CancellationToken.None, so nothing
            // resolved from here can be cancelled through it.
            builder.Register(_ => CancellationToken.None).AsSelf();

            return builder.Build();
        }

        private static void InitLogger(ScaResolverConfiguration opts)
        {
            string logLocation;

            // A relative LogsDirectory is placed next to the executable, with a subfolder for the
            // project; for example, executable /opt/tool/ScaResolver, "logs" and project "demo"
            // give /opt/tool/logs/demo. An absolute path is used as is, with no project subfolder.
            if (!Path.IsPathFullyQualified(opts.LogsDirectory))
            {
                var executablePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
                logLocation = Path.Combine(Path.GetDirectoryName(executablePath) ?? string.Empty, opts.LogsDirectory, opts.ProjectName);
            }
            else
            {
                logLocation = opts.LogsDirectory;
            }

            Console.WriteLine($"Writing logs to {logLocation}");

            LogManager.Initialize(new ExtendedLoggerFactory(
                new CustomLoggerConfiguration
                {
                    Pretty = true,
                    LogFileLocation = logLocation,
                    EnableStdout = !opts.Quiet,
                    LogEventLevel = opts.LogLevel.ToString()
                },
                enrichers: (List<ILogEventEnricher>) null));

            _logger = LogManager.GetCurrentClassLogger();
        }

        private static void LogToolInfo(string[] args, ScaResolverConfiguration options)
        {
            _logger.Info("Tool version: " + CliConfigurationProvider.GetScaResolverVersion());

            // Command-line arguments are logged only at Debug or a more detailed level.
            if (options.LogLevel <= LogEventLevel.Debug)
            {
                // The four password options whose values must be hidden, with their short and long
                // names read from the Option attributes on the two flag classes.
                var passwordOptionAttributes = new[]
                {
                    (OptionAttribute)Attribute.GetCustomAttribute(
                        typeof(OnlineCommandLineFlags).GetProperty(nameof(OnlineCommandLineFlags.Password)),
                        typeof(OptionAttribute)),
                    (OptionAttribute)Attribute.GetCustomAttribute(
                        typeof(OnlineCommandLineFlags).GetProperty(nameof(OnlineCommandLineFlags.SastPassword)),
                        typeof(OptionAttribute)),
                    (OptionAttribute)Attribute.GetCustomAttribute(
                        typeof(UploadCommandLineFlags).GetProperty(nameof(UploadCommandLineFlags.Password)),
                        typeof(OptionAttribute)),
                    (OptionAttribute)Attribute.GetCustomAttribute(
                        typeof(UploadCommandLineFlags).GetProperty(nameof(UploadCommandLineFlags.SastPassword)),
                        typeof(OptionAttribute))
                };

                // Folds over the arguments, carrying a builder and whether the previous argument
                // named a password option; the argument after such a name is replaced by
                // asterisks. Names match without regard to case after spaces and leading dashes
                // are trimmed. For example, if the password option's long name is "password",
                // ["--password", "x", "-s", "."] gives "[--password ************* -s . ]".
                var maskedArguments = args.Aggregate((new StringBuilder("["), false), (aggr, arg) =>
                {
                    var (stringBuilder, previousArgWasPassword) = aggr;
                    if (previousArgWasPassword)
                    {
                        // Resetting the flag to false means a masked value is never itself treated
                        // as a password option name.
                        return (stringBuilder.Append("************* "), false);
                    }
                    return (stringBuilder.Append(arg).Append(' '),
                        passwordOptionAttributes.Any(x =>
                            x.ShortName.EqualsIgnoreCase(arg.Trim().TrimStart('-')) ||
                            x.LongName.EqualsIgnoreCase(arg.Trim().TrimStart('-'))));
                }).Item1.Append(']').ToString();
                _logger.Debug($"Command-line arguments: {maskedArguments}, " +
                              $"working directory: {Directory.GetCurrentDirectory()}, " +
                              $"location: {(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location}");
            }
        }
    }
}
