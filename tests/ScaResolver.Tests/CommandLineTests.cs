/*
 * Checks the command line in two ways: whole runs of the program for help, version and a missing
 * required flag, and direct calls to CliConfigurationProvider.GenerateExecutionOptions for how the
 * options are built. Each test works in a fresh folder from ProgramRun.NewFolder, so settings
 * files and result paths written by one test cannot reach another. The option tests pin the order
 * flag over settings file over built-in default. They also pin the ArgumentException raised when a
 * required value has no source, the two forms of the result path, and the syntax of the proxy
 * list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Peldera.SourceResolver;
using ScaResolver.Configuration;
using Serilog.Events;
using Xunit;

namespace ScaResolver.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpListsTheVerbsUnderTheVersionHeading()
        {
            // -h is expected to exit with 0 and print a heading containing "Version: " together
            // with the verbs, so offline and upload must both appear.
            var (exitCode, output) = ProgramRun.Run(ProgramRun.NewFolder(), "-h");

            Assert.Equal(0, exitCode);
            Assert.Contains("Version: ", output);
            Assert.Contains("offline", output);
            Assert.Contains("upload", output);
        }

        [Fact]
        public void HelpOfAVerbListsItsOptions()
        {
            // help followed by a verb name shows that verb's own option list, checked here through
            // the long forms of the scan path and result path flags.
            var (exitCode, output) = ProgramRun.Run(ProgramRun.NewFolder(), "help", "offline");

            Assert.Equal(0, exitCode);
            Assert.Contains("--scan-path", output);
            Assert.Contains("--resolver-result-path", output);
        }

        [Fact]
        public void AMissingRequiredFlagPrintsTheHelpAndExitsWith5()
        {
            // offline gets a project name but no -s. The error line names the option by both its
            // short and long form, and the verb's full help follows it, which the --extract-depth
            // check confirms. Exit code 5 is the one expected for bad arguments.
            var (exitCode, output) = ProgramRun.Run(ProgramRun.NewFolder(), "offline", "-n", "demo");

            Assert.Equal(5, exitCode);
            Assert.Contains("Required option 's, scan-path' is missing", output);
            Assert.Contains("--extract-depth", output);
        }

        [Fact]
        public void VersionPrintsTheProductVersion()
        {
            // The expected text is built from the ProductVersion stamped into the assembly beside
            // the tests, so the assertion holds whatever the version number is.
            var version = FileVersionInfo.GetVersionInfo(Path.Combine(AppContext.BaseDirectory, "ScaResolver.dll")).ProductVersion;

            var (exitCode, output) = ProgramRun.Run(ProgramRun.NewFolder(), "version");

            Assert.Equal(0, exitCode);
            Assert.Equal($"DormeVia Resolver {version}", output.Trim());
        }

        [Fact]
        public void AFlagWinsOverTheConfigurationFileWhichWinsOverTheDefault()
        {
            var folder = ProgramRun.NewFolder();
            var config = Path.Combine(folder, "settings.ini");
            // One Name=Value pair per line; these three keys are each overridden by a flag in the
            // second build below.
            File.WriteAllText(config, "ProjectName=from-config\nLogLevel=Warning\nExcludePatterns=*.tmp\n");

            // Three builds against the same folder. The first takes its values from the file. The
            // second overrides every file value with a flag. The third points -c at a file that
            // does not exist, so only defaults apply besides the given -n.
            var fromConfig = CliConfigurationProvider.GenerateExecutionOptions(new[] {"offline", "-s", folder, "-c", config, "-r", folder});
            var fromFlags = CliConfigurationProvider.GenerateExecutionOptions(new[]
                {"offline", "-s", folder, "-c", config, "-r", folder, "-n", "from-flag", "--log-level", "Debug", "-e", "*.log"});
            var fromDefaults = CliConfigurationProvider.GenerateExecutionOptions(new[]
                {"offline", "-s", folder, "-c", Path.Combine(folder, "absent.ini"), "-r", folder, "-n", "x"});

            Assert.Equal(("from-config", LogEventLevel.Warning, "*.tmp"), (fromConfig.ProjectName, fromConfig.LogLevel, fromConfig.ExcludePatterns));
            Assert.Equal(("from-flag", LogEventLevel.Debug, "*.log"), (fromFlags.ProjectName, fromFlags.LogLevel, fromFlags.ExcludePatterns));
            // With neither file nor flag, the log level falls back to Information, the logs folder
            // to "logs" and the bypass exit code switch to false.
            Assert.Equal((LogEventLevel.Information, "logs", false), (fromDefaults.LogLevel, fromDefaults.LogsDirectory, fromDefaults.BypassExitCode));
        }

        [Fact]
        public void ARequiredValueThatNeitherFlagNorConfigurationGivesThrowsForExit5()
        {
            var folder = ProgramRun.NewFolder();
            var absent = Path.Combine(folder, "absent.ini");

            // Without -n and without a settings file, offline has no project name. online also
            // needs the authentication server URL, which none of its flags here supply. Each call
            // throws an ArgumentException whose message names the missing setting.
            var noProject = Assert.Throws<ArgumentException>(() =>
                CliConfigurationProvider.GenerateExecutionOptions(new[] {"offline", "-s", folder, "-c", absent, "-r", folder}));
            var noServer = Assert.Throws<ArgumentException>(() =>
                CliConfigurationProvider.GenerateExecutionOptions(new[] {"online", "-s", folder, "-c", absent, "-n", "p", "-a", "acc", "-u", "user", "-p", "pw"}));

            Assert.Contains("\"ProjectName\" is not configured", noProject.Message);
            Assert.Contains("\"AuthenticationServerUrl\" is not configured", noServer.Message);
        }

        [Fact]
        public void TheResultPathIsAJsonFileOrAFolderThatGetsATimeStampedFile()
        {
            var folder = ProgramRun.NewFolder();
            var file = Path.Combine(folder, "a", "b", "result.json");
            var directory = Path.Combine(folder, "out");

            // A path like result.json is used as given, and its missing parent folders a and b are
            // created. The other path is taken as a folder, inside which a results file name is
            // generated.
            var toFile = CliConfigurationProvider.GenerateExecutionOptions(new[] {"offline", "-s", folder, "-n", "p", "-r", file});
            var toDirectory = CliConfigurationProvider.GenerateExecutionOptions(new[] {"offline", "-s", folder, "-n", "p", "-r", directory});

            Assert.Equal(file, toFile.ResolverResultPath);
            Assert.True(Directory.Exists(Path.GetDirectoryName(file)));
            Assert.Equal(directory, Path.GetDirectoryName(toDirectory.ResolverResultPath));
            // Only the shape of the generated name is fixed: eight digits, a dash and nine digits.
            Assert.Matches(@"^results-\d{8}-\d{9}\.json$", Path.GetFileName(toDirectory.ResolverResultPath));
        }

        [Fact]
        public void ProxiesAreParsedOncePerTypeWithOptionalCredentials()
        {
            var folder = ProgramRun.NewFolder();
            // Builds the arguments of an offline run that differ only in the --proxies value.
            string[] Args(string proxies) => new[] {"offline", "-s", folder, "-n", "p", "-r", folder, "--proxies", proxies};

            // Entries are separated by commas and have the form type:host:port, optionally
            // followed by @user:password. Everything after the user's first colon is the password,
            // so "pa:ss" survives whole, and an entry without credentials leaves User null.
            var proxies = CliConfigurationProvider.GenerateExecutionOptions(Args("http:proxy.local:3128,https:secure.local:443@user:pa:ss")).Proxies;

            Assert.Equal(("proxy.local", "3128", null), (proxies[ProxyType.HTTP].Host, proxies[ProxyType.HTTP].Port, proxies[ProxyType.HTTP].User));
            Assert.Equal(("user", "pa:ss"), (proxies[ProxyType.HTTPS].User, proxies[ProxyType.HTTPS].Password));
            // A second entry for a type already given, and a type other than http or https, each
            // make option building throw.
            Assert.Throws<ArgumentException>(() => CliConfigurationProvider.GenerateExecutionOptions(Args("http:a:1,http:b:2")));
            Assert.Throws<ArgumentException>(() => CliConfigurationProvider.GenerateExecutionOptions(Args("ftp:a:1")));
        }
    }
}
