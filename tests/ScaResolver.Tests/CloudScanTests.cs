/*
 * Exercises the command-line program end to end against a CloudService fixture, which serves both
 * the API and the token endpoint. Each test runs the program in a new folder and checks the exit
 * code, the printed summary, the reports written, and what the fixture recorded. The online scan,
 * the upload of a saved result, the exit codes of failures, the evidence-only run, non-ASCII names
 * and token renewal are covered here. WriteResult serializes a small SourceResolverResult that the
 * upload tests pass with -r. Two tests call the risk-threshold and policy calculators directly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Peldera.SourceResolver;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using Xunit;

namespace ScaResolver.Tests
{
    /// <summary>
    /// xUnit creates one CloudService for the whole class and shares it between these tests. The
    /// token renewal test builds its own instance instead.
    /// </summary>
    public class CloudScanTests : IClassFixture<CloudService>
    {
        private readonly CloudService _cloud;

        public CloudScanTests(CloudService cloud)
        {
            _cloud = cloud;
        }

        /// <summary>
        /// The server and authentication URLs both point at the fixture. Only the verb, project and
        /// password differ between callers.
        /// </summary>
        private string[] CloudArgs(string verb, string project, string password = "pass") =>
            new[] {verb, "-n", project, "-a", "acct", "-u", "user", "-p", password, "--server-url", _cloud.Url, "--authentication-server-url", _cloud.Url};

        [Fact]
        public void OnlineScanUploadsTheFolderAndDownloadsEveryReport()
        {
            var folder = ProgramRun.NewFolder();
            // The project folder holds a single file that is not a manifest, which the evidence
            // must still list as analyzed.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "project")).FullName, "readme.txt"), "hello");
            // Four report formats are requested, and a relative evidence path is given so it is
            // resolved against the run folder.
            var args = CloudArgs("online", "demo").Concat(new[] {"-s", "project", "-c", _cloud.WriteConfiguration(folder),
                "--report-extension", "Json,Xml,Csv,Pdf", "--report-path", Path.Combine(folder, "reports"), "--save-evidence-path", "evidence/result.json"});

            var (exitCode, output) = ProgramRun.Run(folder, args.ToArray());

            Assert.Equal(0, exitCode);
            // Picks the scan id from the output: 36 characters of hex digits and dashes, the
            // textual form of a GUID.
            var scanId = Regex.Match(output, "Scan Id: ([0-9a-f-]{36})").Groups[1].Value;
            Assert.Equal("Done", (string) _cloud.Get($"/stand-in/scans/{scanId}")["status"]);
            // No manifest was present, so no dependencies are found.
            Assert.Contains("Dependencies Found :\t\t\t0 (from which 0 are direct)", output);
            Assert.Contains($"Full report available at: {_cloud.Url}/#/projects/", output);
            // The extensions are sorted, so the check does not depend on file order. The requested
            // csv report shows up as a zip file.
            Assert.Equal(new[] {"json", "pdf", "xml", "zip"}, Directory.GetFiles(Path.Combine(folder, "reports"), $"SCA_RiskReport_{scanId}.*")
                .Select(f => Path.GetExtension(f).TrimStart('.')).OrderBy(e => e));
            // The relative evidence path ends up as evidence/result.json under the run folder, and
            // its first analyzed file is the project's only file.
            Assert.Equal("readme.txt", (string) JToken(Path.Combine(folder, "evidence", "result.json"))["AnalyzedFiles"]![0]!["RelativePath"]);
        }

        [Fact]
        public void UploadSendsASavedResultAndItsManifests()
        {
            var folder = ProgramRun.NewFolder();
            var result = WriteResult(folder);
            // A manifest in the manifests path, which the upload must send along with the result.
            File.WriteAllText(Path.Combine(folder, "package.json"), "{}");

            var (exitCode, output) = ProgramRun.Run(folder, CloudArgs("upload", "demo")
                .Concat(new[] {"-r", result, "--manifests-path", folder, "-c", _cloud.WriteConfiguration(folder)}).ToArray());

            Assert.Equal(0, exitCode);
            // The saved result has three npm packages, two of them direct, which matches this
            // line.
            Assert.Contains("Dependencies Found :\t\t\t3 (from which 2 are direct)", output);
            Assert.Contains("High severity vulnerabilities:\t\t1", output);
            Assert.Contains("Medium severity vulnerabilities:\t2", output);
            Assert.Contains("Low severity vulnerabilities:\t\t1", output);
            Assert.Contains("Keep an eye on medium:\t\tAt most one medium", output);
            var scanId = Regex.Match(output, "Scan Id: ([0-9a-f-]{36})").Groups[1].Value;
            Assert.Equal("package.json", (string) _cloud.Get($"/stand-in/scans/{scanId}/manifests")[0]!["filepath"]);
        }

        /// <summary>
        /// Each row gives a project, a password and an optional flag, followed by the exit code
        /// expected. A High threshold on demo gives 6, since demo's report contains a high-severity
        /// vulnerability.
        /// </summary>
        [Theory]
        [InlineData("demo", "wrong", "", 3)]
        [InlineData("strict", "pass", "", 8)]
        [InlineData("demo", "pass", "--severity-threshold=High", 6)]
        [InlineData("failing", "pass", "", 4)]
        public void FailuresEndInTheirExitCodes(string project, string password, string extraFlag, int expectedExitCode)
        {
            var folder = ProgramRun.NewFolder();
            // An empty extra flag adds no argument at all.
            var args = CloudArgs("upload", project, password).Concat(new[] {"-r", WriteResult(folder), "-c", _cloud.WriteConfiguration(folder)})
                .Concat(extraFlag == "" ? new string[0] : new[] {extraFlag});

            var (exitCode, _) = ProgramRun.Run(folder, args.ToArray());

            Assert.Equal(expectedExitCode, exitCode);
        }

        [Fact]
        public void ABypassedFailureExitsWith0()
        {
            var folder = ProgramRun.NewFolder();

            // The same strict project that exits with 8 in the theory exits with 0 once the
            // configuration sets BypassExitCode.
            var (exitCode, output) = ProgramRun.Run(folder, CloudArgs("upload", "strict", "pass")
                .Concat(new[] {"-r", WriteResult(folder), "-c", _cloud.WriteConfiguration(folder, "BypassExitCode=true")}).ToArray());

            Assert.Equal(0, exitCode);
            Assert.Contains("Exit code overriden!", output);
        }

        [Fact]
        public void AMissingResultFileExitsWith5()
        {
            var folder = ProgramRun.NewFolder();

            // The result file does not exist, so the run ends with 5 and a message about the
            // result path.
            var (exitCode, output) = ProgramRun.Run(folder, CloudArgs("upload", "demo").Concat(new[] {"-r", "absent.json"}).ToArray());

            Assert.Equal(5, exitCode);
            Assert.Contains("\"ResolverResultPath\" the specified path must contain an json file", output);
        }

        [Fact]
        public void WithoutCloudAnalysisTheEvidenceIsSavedAndNothingIsUploaded()
        {
            var folder = ProgramRun.NewFolder();
            // Uploads are counted before the run, so the check holds whatever other tests in the
            // class have uploaded.
            var uploadsBefore = _cloud.Get("/stand-in/scans")!.Count();

            // Uses -l and no password; the evidence file must still be written while the upload
            // count stays the same.
            var (exitCode, output) = ProgramRun.Run(folder, "online", "-n", "demo", "-a", "acct", "-u", "user", "--server-url", _cloud.Url,
                "--authentication-server-url", _cloud.Url, "-s", ".", "-l", "--save-evidence-path", "./evidence.json", "-c", _cloud.WriteConfiguration(folder));

            Assert.Equal(0, exitCode);
            Assert.Contains("Resolved packages were not analyzed in the cloud", output);
            Assert.True(File.Exists(Path.Combine(folder, "evidence.json")));
            Assert.Equal(uploadsBefore, _cloud.Get("/stand-in/scans")!.Count());
        }

        [Fact]
        public void UploadKeepsTheNonAsciiNamesOfTheResult()
        {
            var folder = ProgramRun.NewFolder();
            var result = WriteResult(folder);
            // Renames the package whose quoted name is ms to a non-ASCII name, which must survive
            // into the downloaded JSON report.
            File.WriteAllText(result, File.ReadAllText(result).Replace("\"ms\"", "\"müsli\""));

            var (exitCode, output) = ProgramRun.Run(folder, CloudArgs("upload", "demo").Concat(new[] {"-r", result,
                "-c", _cloud.WriteConfiguration(folder), "--report-type", "Risk", "--report-path", Path.Combine(folder, "reports")}).ToArray());

            Assert.Equal(0, exitCode);
            var scanId = Regex.Match(output, "Scan Id: ([0-9a-f-]{36})").Groups[1].Value;
            Assert.Contains("müsli", JToken(Path.Combine(folder, "reports", $"SCA_RiskReport_{scanId}.json")).ToString());
        }

        [Fact]
        public void AnExpiredTokenIsRenewedWhileTheScanRuns()
        {
            // Tokens last 3 seconds and the scan takes 7, so at least one renewal is needed before
            // the scan finishes. The using statement disposes this instance at the end of the
            // test.
            using var cloud = new CloudService(tokenLifetimeSeconds: 3, scanDurationSeconds: 7);
            var folder = ProgramRun.NewFolder();
            var args = new[] {"upload", "-n", "demo", "-a", "acct", "-u", "user", "-p", "pass", "--server-url", cloud.Url,
                "--authentication-server-url", cloud.Url, "-r", WriteResult(folder), "-c", cloud.WriteConfiguration(folder)};

            var (exitCode, _) = ProgramRun.Run(folder, args);

            Assert.Equal(0, exitCode);
            // More than one token request proves a renewal happened, and no request may have been
            // answered with 401.
            Assert.True(cloud.Get("/stand-in/requests")!.Count(r => (string) r["path"] == "/identity/connect/token") > 1);
            Assert.DoesNotContain(cloud.Get("/stand-in/requests")!, r => (int) r["status"] == 401);
        }

        [Fact]
        public void AThresholdCoversItsSeverityAndTheHigherOnes()
        {
            // With one medium-severity vulnerability, the thresholds Low and Medium are exceeded
            // but High is not. None is never exceeded, even with five high-severity
            // vulnerabilities, and a null summary exceeds nothing.
            var mediumOnly = new RiskReportSummaryDto {MediumVulnerabilityCount = 1};

            Assert.True(ScanRiskCalculator.IsThresholdExceeded(mediumOnly, SeverityThreshold.Low));
            Assert.True(ScanRiskCalculator.IsThresholdExceeded(mediumOnly, SeverityThreshold.Medium));
            Assert.False(ScanRiskCalculator.IsThresholdExceeded(mediumOnly, SeverityThreshold.High));
            Assert.False(ScanRiskCalculator.IsThresholdExceeded(new RiskReportSummaryDto {HighVulnerabilityCount = 5}, SeverityThreshold.None));
            Assert.False(ScanRiskCalculator.IsThresholdExceeded(null, SeverityThreshold.Low));
        }

        [Fact]
        public void OnlyAViolatedPolicyThatAsksForItBreaksTheBuild()
        {
            // A null breakBuild leaves the policy without actions at all.
            PolicyDto Policy(bool violated, bool? breakBuild) =>
                new PolicyDto {IsViolated = violated, Actions = breakBuild == null ? null : new ActionsDto {BreakBuild = breakBuild.Value}};

            // The build breaks when at least one policy is violated and its actions ask for it. A
            // violated policy with false or missing actions does not break it, and neither does a
            // null list.
            Assert.True(PolicyViolationCalculator.ShouldBreakBuild(new[] {Policy(false, true), Policy(true, true)}));
            Assert.False(PolicyViolationCalculator.ShouldBreakBuild(new[] {Policy(false, true), Policy(true, false), Policy(true, null)}));
            Assert.False(PolicyViolationCalculator.ShouldBreakBuild(null));
        }

        private static Newtonsoft.Json.Linq.JToken JToken(string path) => Newtonsoft.Json.Linq.JToken.Parse(File.ReadAllText(path));

        /// <summary>
        /// A saved result with two direct npm packages and a development one.
        /// </summary>
        private static string WriteResult(string folder)
        {
            // Default scan arguments, so the upload sees no exclusions or flags set.
            var result = new SourceResolverResult
            {
                ScanMetadata = new ScanMetadata {ScanPath = folder, ScanArguments = new ScanArguments()},
                DependencyResolutionResults = new[]
                {
                    new DependencyResolutionResultV1(new[]
                    {
                        ResolvedDependencyCreatorV1.CreateNpm("lodash", "4.17.15", true, false),
                        ResolvedDependencyCreatorV1.CreateNpm("minimist", "1.2.0", true, false),
                        ResolvedDependencyCreatorV1.CreateNpm("ms", "2.0.0", false, true)
                    })
                    {
                        PackageManagerFile = "package.json", ResolvingModuleType = ResolvingModuleType.Npm,
                        DependencyResolverStatus = DependencyResolverStatus.FullResults
                    }
                }
            };
            // The returned path is what the tests pass to -r.
            var path = Path.Combine(folder, "result.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(result));
            return path;
        }
    }
}
