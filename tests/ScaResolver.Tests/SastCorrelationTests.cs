/*
 * Checks how SAST results are fetched and attached to an online scan, against the SastServer
 * fixture and the CloudService fixture that records uploads. RunOnline starts the built program
 * with cloud credentials plus any SAST flags. It then reads back the SAST text that the cloud
 * service holds for the scan id printed in the output. The remaining tests build SastProxyProvider
 * and SastServerProvider in process, so settings checks, project lookup and retries can be
 * observed without the program.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Peldera.Logging.Logger;
using Peldera.SastCorrelationInfra;
using Peldera.SastCorrelationInfra.Model;
using ScaResolver.Configuration;
using Xunit;

namespace ScaResolver.Tests
{
    /// <summary>
    /// Both fixtures are shared by every test in the class, so each server starts once for the
    /// class.
    /// </summary>
    public class SastCorrelationTests : IClassFixture<CloudService>, IClassFixture<SastServer>
    {
        private readonly CloudService _cloud;
        private readonly SastServer _sast;

        public SastCorrelationTests(CloudService cloud, SastServer sast)
        {
            _cloud = cloud;
            _sast = sast;
        }

        private (int ExitCode, string Output, string Sast) RunOnline(params string[] sastFlags)
        {
            var folder = ProgramRun.NewFolder();
            var args = new[] {"online", "-s", ".", "-n", "demo", "-a", "acct", "-u", "user", "-p", "pass", "--server-url", _cloud.Url,
                "--authentication-server-url", _cloud.Url, "-c", _cloud.WriteConfiguration(folder)}.Concat(sastFlags).ToArray();
            var (exitCode, output) = ProgramRun.Run(folder, args);
            // The scan id is read from the program's output as a 36-character lowercase GUID and
            // used to fetch the SAST entry recorded for that scan.
            var scanId = Regex.Match(output, "Scan Id: ([0-9a-f-]{36})").Groups[1].Value;
            return (exitCode, output, _cloud.GetText($"/stand-in/scans/{scanId}/sast"));
        }

        [Fact]
        public void OnlineScanUploadsTheLatestSastResultsOfTheProject()
        {
            // When only a project name is given, the provider must look the project up by name
            // before it can take its latest scan.
            var (exitCode, _, sast) = RunOnline("--cxserver", _sast.Url, "--cxuser", "sastuser", "--cxpassword", "sastpass", "--cxprojectname", "WebGoat");

            Assert.Equal(0, exitCode);
            var results = JObject.Parse(sast);
            Assert.Equal(1002, (int) results["scanId"]);
            Assert.Equal(new[] {"SQL_Injection", "Deserialization_of_Untrusted_Data"}, results["queries"]!.Select(q => (string) q["queryName"]));
        }

        [Fact]
        public void MissingOrWrongSastSettingsLeaveTheSastEntryEmpty()
        {
            // With no SAST flags the program still exits with 0. With a wrong password it also
            // exits with 0. In both cases the recorded SAST entry is empty text and only the log
            // explains why.
            var skipped = RunOnline();
            var refused = RunOnline("--cxserver", _sast.Url, "--cxuser", "sastuser", "--cxpassword", "wrong", "--cxprojectid", "1");

            Assert.Equal((0, ""), (skipped.ExitCode, skipped.Sast));
            Assert.Contains("Invalid SAST settings, sast scan skipped", skipped.Output);
            Assert.Equal((0, ""), (refused.ExitCode, refused.Sast));
            Assert.Contains("Unable to scan SAST scan", refused.Output);
        }

        [Fact]
        public async Task SettingsAreCheckedBeforeTheServerIsAsked()
        {
            var provider = Provider(new SastClientConfiguration());

            // Three bad settings are each expected to throw ArgumentException: an empty server
            // URL, neither a project id nor a name, and an authentication type of token rather
            // than password.
            await Assert.ThrowsAsync<ArgumentException>(() => provider.RunSastProxyScanAsync(Request("", "sastpass", "1", null)));
            await Assert.ThrowsAsync<ArgumentException>(() => provider.RunSastProxyScanAsync(Request(_sast.Url, "sastpass", null, null)));
            await Assert.ThrowsAsync<ArgumentException>(() => provider.RunSastProxyScanAsync(
                new SastProxyScanRequest(new SastServerSettings(_sast.Url, "sastuser", new SastServerAuthenticationDetails("token", "x"), "", "1", null))));
        }

        [Fact]
        public async Task TheProjectIdWinsOverTheNameAndAProjectWithoutFinishedScanHasNoResults()
        {
            // SastServerProvider is used here without the proxy, so its lookup of the latest
            // results can be asserted on directly.
            var server = new SastServerProvider(new ClientsProvider(), LogManager.GetLogger(GetType()), TimeSpan.FromMinutes(20160));

            // Project id 1 and the name LegacyPortal together give scan 1002, the same result as
            // id 1 alone. Name only gives 2001. NewService has no finished scan and returns null
            // rather than throwing.
            var byId = await server.GetLatestResultsAsync(Request(_sast.Url, "sastpass", "1", "LegacyPortal").ServerSettings);
            var legacy = await server.GetLatestResultsAsync(Request(_sast.Url, "sastpass", null, "LegacyPortal").ServerSettings);
            var none = await server.GetLatestResultsAsync(Request(_sast.Url, "sastpass", null, "NewService").ServerSettings);

            Assert.Equal(1002, (int) JObject.Parse(byId.ResultsJson)["scanId"]);
            Assert.Equal(2001, (int) JObject.Parse(legacy.ResultsJson)["scanId"]);
            Assert.Null(none);
        }

        [Fact]
        public async Task ATransientFailureIsTriedAgainUpToTheRetries()
        {
            // The fixture makes scan 4001's results fail twice with 503. With zero retries, the
            // first failure surfaces as SastServerException carrying that status. The default
            // configuration is expected to retry past both failures.
            var error = await Assert.ThrowsAsync<SastServerException>(() =>
                Provider(new NoRetries()).RunSastProxyScanAsync(Request(_sast.Url, "sastpass", "4", null)));
            var withRetry = await Provider(new SastClientConfiguration()).RunSastProxyScanAsync(Request(_sast.Url, "sastpass", "4", null));

            Assert.Equal(4001, (int) JObject.Parse(withRetry)["scanId"]);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, error.StatusCode);
        }

        /// <summary>
        /// The old-results threshold comes from the same configuration as the retries, so NoRetries
        /// still passes the default threshold through.
        /// </summary>
        private static SastProxyProvider Provider(ISastClientConfiguration configuration) =>
            new SastProxyProvider(new SastServerProvider(new ClientsProvider(), LogManager.GetLogger(typeof(SastCorrelationTests)),
                TimeSpan.FromMinutes(configuration.OldResultsThresholdMinutes)), configuration, LogManager.GetLogger(typeof(SastCorrelationTests)));

        private static SastProxyScanRequest Request(string server, string password, string projectId, string projectName) =>
            new SastProxyScanRequest(new SastServerSettings(server, "sastuser", new SastServerAuthenticationDetails("password", password), "", projectId, projectName));

        /// <summary>
        /// Only Retries differs from the defaults; every other setting delegates to a fresh
        /// SastClientConfiguration.
        /// </summary>
        private sealed class NoRetries : ISastClientConfiguration
        {
            private readonly SastClientConfiguration _configuration = new SastClientConfiguration();
            public int Retries => 0;
            public int StatusCheckIntervalInSeconds => _configuration.StatusCheckIntervalInSeconds;
            public int ParallelScans => _configuration.ParallelScans;
            public int ScanTimeoutInMinutes => _configuration.ScanTimeoutInMinutes;
            public int OldResultsThresholdMinutes => _configuration.OldResultsThresholdMinutes;
            public ISastEnvironmentVariableNames SastEnvironmentVariableNames => _configuration.SastEnvironmentVariableNames;
            public string SastUnSupportedLanguagesString => _configuration.SastUnSupportedLanguagesString;
        }
    }
}
