/*
 * Covers npm resolution. Two tests run the whole program in offline mode on a package.json and
 * read the JSON result file back. One checks the tree with and without development packages, and
 * the other checks that a package that cannot be found gives a failed result without failing the
 * run. The third calls SourceResolver.ScanProjectAsync directly to check which resolver each
 * manifest goes to and how an exclude pattern marks results.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.UserManagement;
using Xunit;

namespace ScaResolver.Tests
{
    public class NpmResolutionTests
    {
        [Fact]
        public void OfflineScanPutsTheNpmTreeIntoTheResult()
        {
            var folder = ProgramRun.NewFolder();
            var project = Directory.CreateDirectory(Path.Combine(folder, "project")).FullName;
            File.WriteAllText(Path.Combine(project, "package.json"),
                "{\"name\": \"demo\", \"version\": \"1.0.0\", \"dependencies\": {\"debug\": \"4.3.4\", \"is-number\": \"7.0.0\"}, \"devDependencies\": {\"ms\": \"2.1.3\"}}");

            // Both runs scan the same project, the second with -i to leave out devDependencies.
            // Each writes its own result file into the test folder, where it is read back below.
            var (exitCode, _) = ProgramRun.Run(folder, "offline", "-s", "project", "-n", "npm", "-r", "first.json");
            var (withoutDevExitCode, _) = ProgramRun.Run(folder, "offline", "-s", "project", "-n", "npm", "-r", "second.json", "-i");

            Assert.Equal((0, 0), (exitCode, withoutDevExitCode));
            // The test wrote no lock file, so this one comes from the resolution run.
            Assert.True(File.Exists(Path.Combine(project, "package-lock.json")));
            var first = Dependencies(Path.Combine(folder, "first.json"));
            // debug 4.3.4 brings in ms 2.1.2 transitively, while the project asks for ms 2.1.3 as
            // a dev dependency, so two ms entries with different versions are expected.
            Assert.Equal(new[] {"debug@4.3.4 direct [ms]", "is-number@7.0.0 direct []", "ms@2.1.2  []", "ms@2.1.3 direct dev []"}, first);
            Assert.Equal(first.Where(d => !d.Contains("dev")), Dependencies(Path.Combine(folder, "second.json")));
        }

        [Fact]
        public void APackageThatDoesNotExistEndsInTheFailedStatusWhileTheScanGoesOn()
        {
            var folder = ProgramRun.NewFolder();
            var project = Directory.CreateDirectory(Path.Combine(folder, "project")).FullName;
            // The dependency is meant not to exist in the registry. readme.txt is an ordinary file
            // that must still be listed among the analyzed files.
            File.WriteAllText(Path.Combine(project, "package.json"), "{\"name\": \"bad\", \"version\": \"1.0.0\", \"dependencies\": {\"no-such-package-for-scaresolver-tests\": \"1.0.0\"}}");
            File.WriteAllText(Path.Combine(project, "readme.txt"), "hello");

            var (exitCode, _) = ProgramRun.Run(folder, "offline", "-s", "project", "-n", "npm", "-r", "result.json");

            // Exit code 0: a manifest that fails to resolve is reported in the result, not as a
            // failed run.
            Assert.Equal(0, exitCode);
            var result = JObject.Parse(File.ReadAllText(Path.Combine(folder, "result.json")));
            var npm = result["DependencyResolutionResults"]!.Single();
            Assert.Equal(("package.json", "Npm", "FailedToResolve"), ((string) npm["PackageManagerFile"], (string) npm["ResolvingModuleType"], (string) npm["DependencyResolverStatus"]));
            Assert.StartsWith("Npm package manager failed - ", (string) npm["Message"]);
            Assert.Equal(new[] {"package.json", "readme.txt"}, result["AnalyzedFiles"]!.Select(f => (string) f["RelativePath"]).OrderBy(p => p));
        }

        [Fact]
        public async Task EachManifestGoesToTheResolverItsAnalyzerChose()
        {
            var project = ProgramRun.NewFolder();
            Directory.CreateDirectory(Path.Combine(project, "excluded"));
            File.WriteAllText(Path.Combine(project, "package.json"), "{\"name\": \"y\", \"version\": \"1.0.0\"}");
            File.WriteAllText(Path.Combine(project, "yarn.lock"), "");
            File.WriteAllText(Path.Combine(project, "excluded", "package.json"), "{\"name\": \"e\", \"version\": \"1.0.0\"}");
            File.WriteAllText(Path.Combine(project, "excluded", "package-lock.json"), "{}");

            var resolver = new SourceResolver(new DefaultContextProvider(), new DefaultPermissionsManager(), LogManager.GetLogger(GetType()));
            var result = await resolver.ScanProjectAsync(project, new ScanArguments {ExcludePatterns = new ScanFilePattern("*/excluded/*")});

            var results = result.DependencyResolutionResults.ToDictionary(r => r.PackageManagerFile);
            Assert.Equal((ResolvingModuleType.Npm, DependencyResolverStatus.UserExcluded),
                (results[Path.Combine("excluded", "package.json")].ResolvingModuleType, results[Path.Combine("excluded", "package.json")].DependencyResolverStatus));
            Assert.Equal(DependencyResolverStatus.UserExcluded, results[Path.Combine("excluded", "package-lock.json")].DependencyResolverStatus);
            // With yarn.lock beside the top package.json, the result is filed under yarn.lock with
            // the Yarn module type.
            Assert.Equal(ResolvingModuleType.Yarn, results["yarn.lock"].ResolvingModuleType);
        }

        /// <summary>
        /// Picks the single result for package.json from a result file and formats its tree with
        /// the shared JavascriptManagersTests.Dependencies helper.
        /// </summary>
        private static string[] Dependencies(string resultFile) =>
            JavascriptManagersTests.Dependencies(JObject.Parse(File.ReadAllText(resultFile))["DependencyResolutionResults"]!
                .Single(r => (string) r["PackageManagerFile"] == "package.json"));
    }
}
