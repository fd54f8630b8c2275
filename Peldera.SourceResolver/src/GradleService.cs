/*
 * Resolves a Gradle project's dependency tree by running the dependencies task, either through the
 * installed gradle or through the project wrapper, and parsing its text output into
 * GradleTextTreeRow results. The private ResolveDependencies builds the command from the execution
 * module, the task name, fixed flags, proxy arguments and additional arguments. With the wrapper
 * it also converts a Unix wrapper script to LF endings. It may point JAVA_HOME at JAVA_HOME_8 for
 * Gradle below 5 on newer Java, and it runs version checks that can rewrite the wrapper download
 * URL. One environment dictionary feeds both those checks and the final run, whose failures become
 * typed exceptions.
 */
using JetBrains.Annotations;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.CommandLineExecution.Utilities;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.ScanConfiguration;
using Peldera.SourceResolver.UserManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using OperatingSystem = Peldera.CommandLineExecution.Utilities.OperatingSystem;

namespace Peldera.SourceResolver
{
    public sealed class GradleService : IGradleService
    {
        /// <summary>
        /// -q drops Gradle's lifecycle log lines so the output is mostly the report, --no-daemon
        /// keeps each run in a process that ends with the command, and the jvmargs property caps
        /// the Gradle JVM heap at 1 GB.
        /// </summary>
        private const string GradleDependencyTreeRunArguments = "-q --no-daemon -Dorg.gradle.jvmargs=-Xmx1g";
        private const string GradleIgnoreProxyFlags = "-Dhttp.proxyHost -Dhttps.proxyHost";
        private const string Java8HomeVarName = "JAVA_HOME_8";
        private const string JavaHomeVarName = "JAVA_HOME";
        private const string VersionGroupKey = "Version";
        private const string SecondaryVersionGroupKey = "SecondaryVersion";
        /// <summary>
        /// Gradle below this major version is paired with JAVA_HOME_8 when the Java in use is newer
        /// than 8; see GetJavaEnvironmentForWrapperVersion.
        /// </summary>
        private const int MinGradleVersionForJavaAbove8 = 5;
        private const int Java8Version = 8;

        private readonly ICommandLineService _commandLineService;
        private readonly IPermissionsManager _permissionsManager;
        private readonly IUserContext _userContext;
        private readonly IScanArguments _scanArguments;
        private readonly IGradlePreRequisiteCheckerFactory _preRequisitesFactory;
        private readonly IGradleProxyBuilder _proxyBuilder;
        private readonly IResolutionConfiguration _resolutionConfiguration;

        /// <summary>
        /// Matches the version line of java -version output. For java version "1.8.0_292" it gives
        /// Version 1 and SecondaryVersion 8; for openjdk version "17.0.2" it gives 17 and 0. The
        /// quoted text must hold at least two dots to match. Lazy delays building the regex until
        /// the first Java version check.
        /// </summary>
        private static readonly Lazy<Regex> LazyJavaVersionRegex = new Lazy<Regex>(
            () => new Regex(@".+ version ""(?<Version>\d+)\.(?<SecondaryVersion>\d+)\..+"""));

        [UsedImplicitly]
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        public DependencyType DependencyType => DependencyType.GRADLE;

        public GradleService(ICommandLineService commandLineService,
                             IPermissionsManager permissionsManager,
                             IUserContext userContext,
                             IScanArguments scanArguments,
                             IResolutionConfiguration resolutionConfiguration,
                             IGradleProxyBuilder proxyBuilder,
                             IGradlePreRequisiteCheckerFactory preRequisitesFactory = null)
        {
            _commandLineService = commandLineService;
            _permissionsManager = permissionsManager;
            _userContext = userContext;
            _scanArguments = scanArguments;
            _resolutionConfiguration = resolutionConfiguration;
            // Uses the default factory when none is injected, so the wrapper check always has one.
            _preRequisitesFactory = preRequisitesFactory ?? new GradlePreRequisiteCheckerFactory();
            _proxyBuilder = proxyBuilder;
        }

        public DependencyServiceResolutionResult<GradleTextTreeRow> ResolveDependencies(string workingDirectory, bool ignoreFailedDependencies, bool useWrapper = false)
        {
            Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);

            return ResolveDependencies(workingDirectory, useWrapper, "dependencies", ignoreFailedDependencies);
        }

        public DependencyServiceResolutionResult<GradleTextTreeRow> ResolveModuleDependencies(
            string workingDirectory, 
            string moduleName, 
            bool ignoreFailedDependencies, 
            bool useWrapper = false)

        {
            Ensure.NotNullOrWhitespace(nameof(workingDirectory), workingDirectory);
            Ensure.NotNullOrWhitespace(nameof(moduleName), moduleName);

            // Example: moduleName app gives the task app:dependencies.
            return ResolveDependencies(workingDirectory, useWrapper, $"{moduleName}:dependencies", ignoreFailedDependencies);
        }

        private DependencyServiceResolutionResult<GradleTextTreeRow> ResolveDependencies(
            string workingDirectory,
            bool useWrapper,
            string dependenciesTaskName, 
            bool ignoreFailedDependencies)
        {
            var gradleExecutionModule = GetGradleExecutionModule(useWrapper);
            var proxies = _scanArguments.Proxies;
            // additionalArgs stays null when there is no entry for Gradle, and then interpolates
            // as an empty string.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType, out var additionalArgs);
            var gradleArguments = GetGradleArguments();

            // On Windows the module is gradlew.bat, so only the Unix wrapper ./gradlew has its
            // line endings converted.
            if (gradleExecutionModule.EndsWith("gradlew") || gradleExecutionModule.EndsWith("gradlew.sh"))
            {
                FixSource(workingDirectory, gradleExecutionModule);
            }

            var gradleCommandArguments = _proxyBuilder.GetProxy(proxies);

            // Example without wrapper, proxies or extras: gradle dependencies -q --no-daemon
            // -Dorg.gradle.jvmargs=-Xmx1g, followed by trailing spaces from the empty parts, which
            // RunGradleDependenciesCommand trims.
            var dependenciesCommand =
                $"{gradleExecutionModule} {dependenciesTaskName} {gradleArguments} {gradleCommandArguments} {additionalArgs}";

            // Built before the wrapper check so that the version check and the dependencies run
            // see the same JAVA_HOME override.
            var environmentVariables = GetJavaEnvironmentForWrapperVersion(workingDirectory, useWrapper);

            // Runs before the dependencies command, since its fallbacks may rewrite the wrapper's
            // distributionUrl first.
            EnsureGradleWrapperIsInstalled(workingDirectory, useWrapper, environmentVariables);

            return RunGradleDependenciesCommand(workingDirectory, dependenciesCommand, ignoreFailedDependencies, environmentVariables);
        }

        private string GetGradleArguments()
        {
            return _resolutionConfiguration.DisablePackageManagersProxy ? 
                $"{GradleDependencyTreeRunArguments} {GradleIgnoreProxyFlags}" : 
                GradleDependencyTreeRunArguments;
        }

        /// <summary>
        /// A wrapper script saved with CRLF endings fails under a Unix shell because each line ends
        /// in a carriage return, and converting to LF lets it run. The file is rewritten only when
        /// the text changed, and a missing script is skipped.
        /// </summary>
        private static void FixSource(string workDir, string executionModule)
        {
            var scriptPath = Path.Combine(workDir, executionModule);

            if (!File.Exists(scriptPath))
            {
                return;
            }

            var text = File.ReadAllText(scriptPath);
            var fixedLf = text.Replace("\r\n", "\n");

            if (text != fixedLf)
            {
                File.WriteAllText(scriptPath, fixedLf);
            }
        }

        /// <summary>
        /// The parameterless overload throws; callers must use IsInstalled(string, bool), which
        /// takes the directory and the wrapper flag.
        /// </summary>
        public bool IsInstalled()
        {
            throw new InvalidOperationException($"This method is not supported by {nameof(GradleService)}");
        }

        /// <summary>
        /// The installed gradle is checked first. The wrapper is tried only when useWrapper is set,
        /// and only after it is made executable. Path.GetFileName turns ./gradlew into gradlew, so
        /// the permission change targets the script in workingDirectory.
        /// </summary>
        public bool IsInstalled(string workingDirectory, bool useWrapper)
        {
            if (_commandLineService.IsCommandSuccessfullyExecuted(workingDirectory, "gradle --version"))
            {
                return true;
            }

            if (!useWrapper)
            {
                return false;
            }

            Logger.Debug("Checking if gradlew is available");

            _permissionsManager.MakeFileExecutable(Path.Combine(workingDirectory, Path.GetFileName(GetGradleExecutionModule(true) ?? string.Empty)), _userContext);

            return _commandLineService.IsCommandSuccessfullyExecuted(workingDirectory,
                $"{GetGradleExecutionModule(true)} --version");
        }

        /// <summary>
        /// Returns only the overrides to add; an empty dictionary means no JAVA_HOME change.
        /// </summary>
        private IDictionary<string, string> GetJavaEnvironmentForWrapperVersion(string baseDirectory, bool useWrapper)
        {
            var environmentVariables = new Dictionary<string, string>();

            if (!useWrapper)
            {
                return environmentVariables;
            }

            var gradleVersion = GradleWrapperUtil.EvaluateGradleVersionInUse(baseDirectory);

            //No need to change JAVA_HOME for versions of Gradle greater than or equal to 5, or versions of Java less than or equal to 8
            if (gradleVersion >= MinGradleVersionForJavaAbove8 || EvaluateJavaVersionInUse(baseDirectory) <= Java8Version)
            {
                return environmentVariables;
            }

            // Reached only for wrapper Gradle below 5 with Java above 8. For example, Gradle 4
            // with Java 11 sets JAVA_HOME to JAVA_HOME_8, while Gradle 4 with Java 8, or Gradle 6
            // with Java 17, adds nothing. Because of the short-circuit, java -version runs only
            // for Gradle below 5.
            UpdateJavaHomeEnvVar(environmentVariables);
            
            return environmentVariables;
        }

        /// <summary>
        /// Runs the java under JAVA_HOME when that variable is set, otherwise plain java, and reads
        /// the version from stderr, where java -version prints it. A non-zero exit or no matching
        /// line throws PrerequisiteException.
        /// </summary>
        private int EvaluateJavaVersionInUse(string baseDirectory)
        {
            var currentJavaHomeValue = Environment.GetEnvironmentVariable(JavaHomeVarName);
            var commandToGetVersion = GenerateJavaVersionCommand(currentJavaHomeValue);
            var processOutput = _commandLineService.ExecuteCommand(baseDirectory, commandToGetVersion);

            if (processOutput.ExitCode != 0)
            {
                throw new PrerequisiteException("Could not evaluate the Java version: " + processOutput.Error, ResolvingModuleType.Gradle);
            }

            var javaVersionMatch = processOutput.Error
                .Split(Environment.NewLine)
                .Select(line => LazyJavaVersionRegex.Value.Match(line))
                .Where(item => item.Success)
                .FirstOrDefault();

            if (javaVersionMatch?.Success != true ||
                !javaVersionMatch.Groups[VersionGroupKey].Success ||
                !javaVersionMatch.Groups[SecondaryVersionGroupKey].Success)
            {
                throw new PrerequisiteException("Could not evaluate the Java version from output: " + processOutput.Error, ResolvingModuleType.Gradle);
            }

            var javaVersion = int.Parse(javaVersionMatch.Groups[VersionGroupKey].Value);

            // Versions before 9 use the 1.x scheme, so 1.8 maps to 8 while 17.0 stays 17.
            if (javaVersion == 1)
            {
                javaVersion = int.Parse(javaVersionMatch.Groups[SecondaryVersionGroupKey].Value);
            }

            return javaVersion;
        }

        /// <summary>
        /// Example: on Windows with JAVA_HOME C:\jdk this gives "C:\jdk\bin\java.exe" -version,
        /// quoted so spaces in the path survive; on other systems with no JAVA_HOME it is java
        /// -version.
        /// </summary>
        private static string GenerateJavaVersionCommand(string currentJavaHome)
        {
            var baseCommand = OperatingSystem.IsWindows() ? "java.exe" : "java";

            if (currentJavaHome != null)
            {
                baseCommand = Path.Combine(currentJavaHome, "bin", baseCommand);
            }

            if (OperatingSystem.IsWindows())
            {
                baseCommand = $"\"{baseCommand}\"";
            }

            return $"{baseCommand} -version";
        }

        /// <summary>
        /// Throws when JAVA_HOME_8 is unset, blank or not an existing directory; otherwise sets its
        /// value as JAVA_HOME in the overrides.
        /// </summary>
        private static void UpdateJavaHomeEnvVar(IDictionary<string, string> envVars)
        {
            var java8HomeValue = Environment.GetEnvironmentVariable(Java8HomeVarName);

            if (string.IsNullOrWhiteSpace(java8HomeValue) || !Directory.Exists(java8HomeValue))
            {
                throw new PrerequisiteException($"The Java 8 home path specified by the {Java8HomeVarName} environment variable is not valid: " + java8HomeValue, ResolvingModuleType.Gradle);
            }

            envVars[JavaHomeVarName] = java8HomeValue;
        }

        private void EnsureGradleWrapperIsInstalled(string workingDirectory, bool useWrapper, IDictionary<string, string> environmentVariables)
        {
            if (!useWrapper)
            {
                return;
            }

            // The same executable-bit step as in IsInstalled, so that the version command can
            // start the script.
            _permissionsManager.MakeFileExecutable(Path.Combine(workingDirectory, Path.GetFileName(GetGradleExecutionModule(true) ?? string.Empty)), _userContext);
            var versionCommand = $"{GetGradleExecutionModule(true)} --version";

            // The checker gets three runs of the same version command. The first two fail only on
            // the listed download errors, and only when partial results are allowed. Their
            // fallbacks rewrite distributionUrl to the Gradle distributions host: the first keeps
            // the file name, the second uses GRADLE_VERSION. The third run fails on any non-zero
            // exit and, being last, throws. A first run that passes, or that fails for another
            // reason, ends the chain without an exception.
            var wrapperPreRequisitesChecker = new GradlePreRequisiteChecker(
                    _preRequisitesFactory.Create(versionCommand, CheckWrapperVersion(workingDirectory, environmentVariables), WrapperDownloadFail,
                        new SwitchGradleDownloadUrl(workingDirectory)),
                    _preRequisitesFactory.Create(versionCommand, CheckWrapperVersion(workingDirectory, environmentVariables), WrapperDownloadFail,
                        new SwitchGradleDownloadUrl(workingDirectory, Environment.GetEnvironmentVariable("GRADLE_VERSION"))),
                    _preRequisitesFactory.Create(versionCommand, CheckWrapperVersion(workingDirectory, environmentVariables), 
                        output => output.ExitCode != 0, null)
                    );
            wrapperPreRequisitesChecker.Check();
        }

        /// <summary>
        /// True only for a failed run, with partial results enabled, whose stderr names an empty
        /// zip, an unknown host or a missing file.
        /// </summary>
        private bool WrapperDownloadFail(ProcessOutput output)
        {
            return output.ExitCode != 0 && _scanArguments.ShouldResolvePartialResults &&
                   (output.Error.Contains("ZipException: zip file is empty") ||
                    output.Error.Contains("UnknownHostException") || 
                    output.Error.Contains("FileNotFoundException"));
        }

        /// <summary>
        /// Returns a closure, so each prerequisite runs the command afresh with the shared
        /// environment overrides.
        /// </summary>
        private Func<string, ProcessOutput> CheckWrapperVersion(string workingDirectory, IDictionary<string, string> environmentVariables)
        {
            return cmd => _commandLineService.ExecuteCommand(workingDirectory, cmd, false, environmentVariables);
        }

        private DependencyServiceResolutionResult<GradleTextTreeRow> RunGradleDependenciesCommand(string workingDirectory, string command, bool ignoreFailedDependencies, IDictionary<string, string> envVars)
        {
            command = command.Trim();
            // The proxy password is masked in the log and in the exceptions' command. The executed command keeps it.
            var maskedCommand = Regex.Replace(command, @"proxyPassword=\S+", "proxyPassword=***");
            Logger.Debug($"Running command: {maskedCommand}");

            var result = _commandLineService.ExecuteCommand(workingDirectory, command, environmentVariables: envVars);

            if (result.ExitCode != 0)
            {
                throw ParseErrorResponse(result, workingDirectory, maskedCommand);
            }

            try
            {
                // Parses stdout using the scan's excluded, included, dev and plugin scope lists.
                return GradleTextTreeRow.Parse(result.Output, ignoreFailedDependencies, _scanArguments.GradleExcludedScopes, 
                _scanArguments.GradleIncludedScopes, _scanArguments.GradleDevDependenciesScopes, _scanArguments.GradlePluginDependenciesScopes);
            }
            catch (PrivateArtifactoryInaccessibleException ex)
            {
                // Adds the process output, the masked command and the module type to the parser's
                // exception, and rethrows it with its stack intact.
                ex.Error = result.Error;
                ex.Command = maskedCommand;
                ex.Output = result.Output;
                ex.ResolvingModuleType = ResolvingModuleType.Gradle;
                throw;
            }
        }

        private PackageManagerException ParseErrorResponse(ProcessOutput result, string workingDirectory, string command)
        {
            PackageManagerException exception;

            // Android X errors are reported as a missing gradle.properties with their own status.
            // Every other failure becomes InstallDependenciesFailureException carrying the
            // command, the directory and both streams.
            if (result.Error.Contains("'android.useAndroidX' property is not enabled") ||
                result.Error.Contains("androidx.annotation"))
            {
                exception = new PrerequisiteException("Missing File gradle.properties", ResolvingModuleType.Gradle, DependencyResolverStatus.GradlePropertiesFileMissing);
            }
            else
            {
                exception = new InstallDependenciesFailureException("Failed to resolve gradle dependencies", ResolvingModuleType.Gradle, $"{command} at {workingDirectory}", result.Error, result.Output);
            }

            return exception;
        }

        private static string GetGradleExecutionModule(bool useWrapper)
        {
            if (!useWrapper)
            {
                return "gradle";
            }

            return OperatingSystem.IsWindows() ? "gradlew.bat" : "./gradlew";
        }
    }
}
