/*
 * Runs the resolver as a command-line tool. It parses arguments into a configuration, sets up
 * logging, builds an Autofac container suited to the chosen mode and dispatches to an offline,
 * upload or online scan. Online and upload runs share a cloud step that prints the summary,
 * downloads risk reports and then decides whether a policy violation or the severity threshold
 * should fail the process. Outcomes reach the caller as ErrorCodes exit codes set through
 * Environment.Exit, which ends the process at once, so no later step runs. The static logger must
 * be initialised before any run method uses it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CommandLine;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Autofac.Extensions;
using Peldera.Logging.Logger;
using Peldera.SastCorrelationInfra;
using Peldera.ScaAppClient;
using Peldera.ScaResolver.ScanExecutors;
using Peldera.SourceResolver;
using Peldera.SourceResolver.UserManagement;
using RestSharp.Extensions;
using ScaResolver;
using ScaResolver.Configuration;

namespace Peldera.ScaResolver
{
    public static class Program
    {
        /// <summary>
        /// Set once by InitLogger and null until then, which is why the last catch in Main uses a
        /// null-conditional call.
        /// </summary>
        private static IExtendedLogger _logger;

        public static void Main(string[] args)
        {
            ScaResolverConfiguration opts;
            // An OperationCanceledException ends the run with ParsingError and prints nothing,
            // while an ArgumentException has its message printed first; both paths exit before any
            // logging exists.
            try
            {
                opts = CliConfigurationProvider.GenerateExecutionOptions(args, null);
            }
            catch (OperationCanceledException)
            {
                Environment.Exit((int)ErrorCodes.ParsingError);
                return;
            }
            catch (ArgumentException e)
            {
                Console.WriteLine(e.Message);

                Environment.Exit((int)ErrorCodes.ParsingError);
                return;
            }

            try
            {
                // Order matters: the logger must exist before LogToolInfo and RunLogic write to
                // it.
                InitLogger(opts);
                LogToolInfo(args, opts);
                RunLogic(opts).Await();
            }
            catch (Exception e)
            {
                Console.WriteLine($"An unexpected error occured: {e.Message}");
                _logger?.Debug(e.StackTrace);
                Environment.Exit((int)ErrorCodes.InternalError);
            }
        }

        private static async Task RunLogic(ScaResolverConfiguration opts)
        {
            try
            {
                // The container holds only the executors for the selected mode, so each branch
                // below must resolve the executor type registered for that mode.
                var container = CreateContainer(opts, opts.Mode);
                switch (opts.Mode)
                {
                    case ExecutionMode.Offline:
                        await RunOfflineLogic(container, opts);
                        break;
                    case ExecutionMode.Upload:
                        await RunUploadLogic(container, opts);
                        break;
                    // Any mode other than Offline and Upload runs the online scan.
                    default:
                        await RunOnlineLogic(container, opts);
                        break;
                }
            }
            catch (UnexpectedAuthenticationResponseException e)
            {
                _logger.Error($"Error while trying to authenticate: {e.StackTrace}");
                _logger.Debug(e.StackTrace);
                // Both authentication exception types map to the same AuthenticationFailure exit
                // code.
                Environment.Exit((int)ErrorCodes.AuthenticationFailure);
            }
            catch (AuthenticationFailedException e)
            {
                _logger.Error($"Error while trying to authenticate: {e.Message}");
                _logger.Debug(e.StackTrace);
                Environment.Exit((int)ErrorCodes.AuthenticationFailure);
            }
            catch (ScanExecutionException e)
            {
                _logger.Error(e.Message, e);
                // The exit code comes from the exception itself, so whichever code throws
                // ScanExecutionException chooses the process result.
                Environment.Exit((int)e.ErrorCode);
            }
            catch (Exception e)
            {
                _logger.Error($"Scan failed: {e.Message}");
                _logger.Debug(e.StackTrace);
                Environment.Exit((int)ErrorCodes.InternalError);
            }
        }

        private static async Task RunOnlineLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            // With cloud analysis disabled, no credentials are built and null is passed to the
            // executor.
            var accessControlCredentials = opts.DisableEvidenceCloudAnalysis ? null : CreateAccessControlCredentials(opts);
            var scanExecutor = container.Resolve<CloudScanExecutor>();

            _logger.Info("Starting scan from: " + opts.ScanPath);
            var reportResult = await scanExecutor.ScanProjectAsync(opts.ProjectName, opts.ScanPath, GenerateScanArguments(opts),
                accessControlCredentials, opts.ScaAppUrl, opts.SaveEvidencePath,
                opts.DisableEvidenceCloudAnalysis, opts.NoUploadManifest,
                new SastScanArguments
                {
                    SastUserName = opts.SastUserName,
                    SastPassword = opts.SastPassword,
                    SastServer = opts.SastServer,
                    SastProjectId = opts.SastProjectId,
                    SastProjectName = opts.SastProjectName
                });

            await RunCloudLogic(container, reportResult, opts);
        }

        private static async Task RunOfflineLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            var scanExecutor = container.Resolve<OfflineScanExecutor>();
            
            _logger.Info("Starting scan from: " + opts.ScanPath);
            var scanResult = await scanExecutor.ScanProject(opts.ScanPath, opts.ResolverResultPath, GenerateScanArguments(opts));
            
            _logger.Info($"Scan Id: {scanResult.ScanId}");
            // A failed offline scan exits with InternalError before any summary is printed.
            if (scanResult.ScanStatusCode != ScanStatusCode.Success)
            {
                _logger.Info($"Scan was not successful with status: {scanResult.ScanStatusCode}");
                Environment.Exit((int)ErrorCodes.InternalError);
            }

            PrintScanSummary(scanResult, opts);
            if (!opts.ResolverResultPath.IsNullOrWhitespace())
            {
                Console.WriteLine($"Resolved packages information was saved in the {opts.ResolverResultPath} file.");
            }
        }

        private static async Task RunUploadLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            // Upload mode always builds credentials, unlike online mode, where disabling cloud
            // analysis suppresses them.
            var accessControlCredentials = CreateAccessControlCredentials(opts);
            
            var scanExecutor = container.Resolve<CloudScanExecutor>();
            
            _logger.Info("Starting scan from: " + opts.ScanPath);
            var reportResult = await scanExecutor.UploadScanFromFileAsync(opts.ProjectName, opts.ScaAppUrl,
                opts.ManifestsPath, opts.ResolverResultPath, new SastScanArguments
                {
                    SastUserName = opts.SastUserName,
                    SastPassword = opts.SastPassword,
                    SastServer = opts.SastServer,
                    SastProjectId = opts.SastProjectId,
                    SastProjectName = opts.SastProjectName
                }, accessControlCredentials); 

            await RunCloudLogic(container, reportResult, opts);
        }

        private static async Task RunCloudLogic(IComponentContext container, ScaAppResult reportResult, ScaResolverConfiguration opts)
        {
            _logger.Info($"Scan Id: {reportResult.ScanId}");
            // A status other than Success exits with InternalError before warnings, the summary or
            // reports are produced.
            if (reportResult.ScanStatusCode != ScanStatusCode.Success)
            {
                _logger.Info($"Scan was not successful with status: {reportResult.ScanStatusCode}");
                Environment.Exit((int)ErrorCodes.InternalError);
            }

            PrintRiskReportWarnings(reportResult.RiskReportWarnings);
            PrintScanSummary(reportResult, opts);
            
            var exporter = container.Resolve<IRiskReportExporter>();
            // Reports are downloaded before the policy and threshold checks, so they exist even
            // when one of those checks then ends the process.
            await exporter.DownloadRiskReports(reportResult.ScanId, opts.ProjectName, opts.ReportPath, opts.ReportType, opts.ReportContent, opts.ReportExtension);
            
            // Build-breaking policies are checked first. Their exit ends the process, so the
            // severity threshold is evaluated only when no breaking policy is violated.
            if (PolicyViolationCalculator.ShouldBreakBuild(reportResult.PolicyEvaluation))
            {
                var breakBuildPolicies = reportResult.PolicyEvaluation.Where(p => p.Actions.BreakBuild).ToList();
                // With one breaking policy the heading starts with "Policy"; with two or more it
                // starts with "Policies", the Pascal-case conversion capitalising the label.
                var label = breakBuildPolicies.Count() > 1 ? "policies" : "policy";
                _logger.Warning($"{label.ToPascalCase(CultureInfo.InvariantCulture)} violated! Scan indicates your project is violating defined {label} with breaking build");
                foreach (var policy in breakBuildPolicies)
                {
                    _logger.Warning(policy.Name + " violated!");
                }
                Environment.Exit((int)ErrorCodes.BreakBuild);
            }

            // A null risk summary never exceeds the threshold; otherwise the per-severity counts
            // decide.
            if (ScanRiskCalculator.IsThresholdExceeded(reportResult.RiskReportSummary, opts.SeverityThreshold))
            {
                _logger.Warning($"Threshold exceeded! Scan indicates your project has vulnerabilities with severity {opts.SeverityThreshold}, exceeding your predefined threshold.Review report for more detailed information");
                Environment.Exit((int)ErrorCodes.ExceededVulnerabilitySeverityThreshold);
            }
        }

        private static ScanArguments GenerateScanArguments(ScaResolverConfiguration opts)
        {
            // Dependencies are always resolved locally and partial results are never accepted; the
            // other fields come from the configuration. A configured Python version is stored
            // under a single "*" key, and without one the map is empty.
            var result = new ScanArguments
            {
                ShouldResolveDependenciesLocally = true,
                ExcludePatterns = new ScanFilePattern(opts.ExcludePatterns),
                ShouldResolvePartialResults = false,
                IgnoreDevDependencies = opts.IgnoreDevDependencies,
                ProjectRelativePathsToPythonVersionsMapping = opts.PythonVersion.HasValue
                    ? new Dictionary<string, PythonVersion> {{"*", opts.PythonVersion.Value}}
                    : new Dictionary<string, PythonVersion>(),
                ExtractArchives = opts.ExtractArchives,
                ExtractDepth = opts.ExtractDepth,
                AdditionalScanArguments = opts.AdditionalScanArguments,
                GradleDevDependenciesScopes = opts.GradleDevDependenciesScopes,
                GradleIncludedScopes = opts.GradleIncludeScopes,
                GradleExcludedScopes = opts.GradleExcludedScopes,
                GradleModulesToIgnore = opts.GradleModulesToIgnore
            };
            return result;
        }

        private static void PrintRiskReportWarnings(IReadOnlyCollection<RiskReportWarningDto> riskReportWarnings)
        {
            // Null and empty collections both print nothing.
            if (riskReportWarnings.IsNullOrEmpty())
            {
                return;
            }

            foreach (var warningDto in riskReportWarnings)
            {
                // The warning code goes into the message text, while the code and the affected
                // files travel together in the structured context object.
                _logger.Warning("Scan warning: " + warningDto.WarningCode, null, new { warningDto.WarningCode, warningDto.AffectedFiles });
            }
        }

        private static void PrintScanSummary(ScaAppResult result, ScaResolverConfiguration opts)
        {
            var riskReportSummaryDto = result.RiskReportSummary;
            var policyEvaluation = result.PolicyEvaluation;
            Console.WriteLine();
            Console.WriteLine();
            // Without a risk summary the banner is skipped, but the notes about cloud analysis,
            // saved evidence and the report link below it still print.
            if (riskReportSummaryDto != null)
            {
                Console.WriteLine($"####################### Scan Summary #######################");
                Console.WriteLine($"Dependencies Found :\t\t\t{riskReportSummaryDto.TotalPackages} (from which {riskReportSummaryDto.DirectPackages} are direct)");
                Console.WriteLine();
                Console.WriteLine($"High severity vulnerabilities:\t\t{riskReportSummaryDto.HighVulnerabilityCount}");
                Console.WriteLine($"Medium severity vulnerabilities:\t{riskReportSummaryDto.MediumVulnerabilityCount}");
                Console.WriteLine($"Low severity vulnerabilities:\t\t{riskReportSummaryDto.LowVulnerabilityCount}");

                if (policyEvaluation.Any(p => p.IsViolated))
                {
                    Console.WriteLine();
                    Console.WriteLine("Violated policies found:");
                    Console.WriteLine();
                    // Each violated policy prints on one line with only its violated rules. For
                    // example, policy P with violated rules R1 and R3 prints "P:", two tabs, then
                    // "R1, R3".
                    foreach (var policyDto in policyEvaluation.Where(p => p.IsViolated))
                    {
                        Console.WriteLine(policyDto.Name + ":\t\t" +
                            string.Join(", ", policyDto.Rules.Where(r => r.IsViolated).Select(r => r.Name)));
                    }
                }

                Console.WriteLine($"############################################################");
            }

            if (opts.DisableEvidenceCloudAnalysis)
            {
                Console.WriteLine(
                    "Resolved packages were not analyzed in the cloud, omit the '-l/--disable-cloud-analysis' flag to perform the analysis.");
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
        
        private static ILifetimeScope CreateContainer(IScaAppClientConfiguration scaAppClientConfiguration, ExecutionMode mode)
        {
            var cb = new ContainerBuilder();

            // Offline mode registers only the offline executor. The cloud client, the SAST
            // provider chain and the cloud executor are registered only for the other modes.
            if (mode == ExecutionMode.Offline)
            {
                cb.RegisterType<OfflineScanExecutor>();
            }
            else
            {
                cb.RegisterModule(new ScaAppClientRegistrar(scaAppClientConfiguration));
                cb.RegisterType<Peldera.ScaAppClient.ScaAppClient>().As<IScaAppClient>();
                
                cb.Register(_ => LogManager.GetLogger(typeof(SastServerProvider))).AsImplementedInterfaces();
                cb.RegisterModule(new SastProviderRegistrar());
                // A single shared SAST configuration holds the stale-results threshold in minutes,
                // copied from the client configuration.
                cb.Register(_ => new SastClientConfiguration()
                {
                    OldResultsThresholdMinutes = scaAppClientConfiguration.OldResultsThresholdMinutes
                }).As<ISastClientConfiguration>().SingleInstance();
                // The provider receives that threshold as a TimeSpan, so 30 minutes becomes
                // TimeSpan.FromMinutes(30). It creates its logger directly through LogManager.
                cb.Register(ctx =>
                        new SastServerProvider(ctx.Resolve<IClientsProvider>(), LogManager.GetLogger(typeof(SastServerProvider)),
                            TimeSpan.FromMinutes(ctx.Resolve<ISastClientConfiguration>()
                                .OldResultsThresholdMinutes)))
                    .As<ISastServerProvider>().SingleInstance();
                cb.RegisterType<CloudScanExecutor>();
            }

            // Source-resolution services are registered in every mode, each as a single shared
            // instance.
            cb.RegisterModule<SourceResolverRegistrar>();
            
            cb.RegisterType<DefaultContextProvider>().As<ISourceResolverContextProvider>().SingleInstance();
            cb.RegisterType<DefaultPermissionsManager>().As<IPermissionsManager>().SingleInstance();
            cb.RegisterType<SourceResolver.SourceResolver>().As<ISourceResolver>().SingleInstance();
            
            cb.RegisterExtendedLoggerModule();

            // Components that take a CancellationToken receive CancellationToken.None, so nothing
            // resolved here is cancelled through that token.
            cb.Register(_ => CancellationToken.None).AsSelf();
            return cb.Build();
        }

        private static void InitLogger(ScaResolverConfiguration opts)
        {
            // An absolute logs path is used as given and gets no project name. A relative one is
            // placed under the executable's directory with the project name appended: an
            // executable in /opt/tool with LogsDirectory "logs" and project "app" gives
            // /opt/tool/logs/app. If the executable path is unknown, the base is empty and the
            // path stays relative to the working directory.
            var logsDirectory = Path.IsPathFullyQualified(opts.LogsDirectory)
                ? opts.LogsDirectory
                : Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? String.Empty,
                    opts.LogsDirectory, opts.ProjectName);

            Console.WriteLine($"Writing logs to {logsDirectory}");

            // Quiet turns off the logger's console output, while file logging to logsDirectory
            // continues.
            LogManager.Initialize(
                new ExtendedLoggerFactory(new CustomLoggerConfiguration
                    {Pretty = true, LogFileLocation = logsDirectory, EnableStdout = !opts.Quiet, LogEventLevel = opts.LogLevel.ToString()}, null));
            
            _logger = LogManager.GetCurrentClassLogger();
        }

        private static void LogToolInfo(string[] args, ScaResolverConfiguration options)
        {
            // Logging the version and arguments happens only at Debug or a more verbose level,
            // judged by the numeric order of LogLevel.
            if (options.LogLevel > LogLevel.Debug)
            {
                return;
            }

            // Collects the option attributes of the password and SAST password flags from both the
            // online and upload flag sets, so their names can be recognised on the raw command
            // line.
            var passwordOptionAttributes = new[]
            {
                (OptionAttribute)Attribute.GetCustomAttribute(typeof(CommandLineArgs.OnlineCommandLineFlags).GetProperty("Password"), typeof(OptionAttribute)),
                (OptionAttribute)Attribute.GetCustomAttribute(typeof(CommandLineArgs.OnlineCommandLineFlags).GetProperty("SastPassword"), typeof(OptionAttribute)),
                (OptionAttribute)Attribute.GetCustomAttribute(typeof(CommandLineArgs.UploadCommandLineFlags).GetProperty("Password"), typeof(OptionAttribute)),
                (OptionAttribute)Attribute.GetCustomAttribute(typeof(CommandLineArgs.UploadCommandLineFlags).GetProperty("SastPassword"), typeof(OptionAttribute))
            };
            // The fold carries a flag meaning the previous argument named a password option. When
            // the flag is set, the current argument is written as asterisks and the flag clears.
            // Names are compared case-insensitively after trimming and removing leading dashes,
            // against both short and long names. So a password flag followed by its value appears
            // as the flag, then "*************".
            var shortArgs = args.Aggregate((Builder: new StringBuilder("["), IsSecret: false), (aggr, arg) => aggr.IsSecret
                    ? (aggr.Builder.Append("************* "), false)
                    : (aggr.Builder.Append(arg).Append(' '), passwordOptionAttributes.Any(x => x.ShortName.EqualsIgnoreCase(arg.Trim().TrimStart('-')) || x.LongName.EqualsIgnoreCase(arg.Trim().TrimStart('-')))))
                .Builder.Append(']').ToString();
            _logger.Info($"Tool version: {CliConfigurationProvider.GetScaResolverVersion()}");
            // GetEntryAssembly can return null, so the executing assembly's location is the
            // fallback.
            _logger.Debug($"Command-line arguments: {shortArgs}, working directory: {Directory.GetCurrentDirectory()}, location: {(System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).Location}");
        }
    }
}
