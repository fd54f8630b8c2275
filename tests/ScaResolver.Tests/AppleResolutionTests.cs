/*
 * Tests how Apple manifests resolve: CocoaPods Podfiles, Carthage Cartfiles and Swift Package
 * Manager manifests. End-to-end tests write a project tree into a new folder with ProgramRun.Write
 * and scan it with the "apple" argument through ProgramRun.Scan. They then look up each manifest's
 * result by its path relative to the scanned folder, such as "given/Podfile", and compare the
 * flattened dependency strings or the status pair. Unit tests call the lock parser, the Cartfile
 * factory, the version parser and the SwiftPM report parser directly, and format each dependency
 * with Describe so trees compare as sorted strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader;
using Peldera.SourceResolver.Preprocessing.Manifests.CocoaPods;
using Xunit;

namespace ScaResolver.Tests
{
    public class AppleResolutionTests
    {
        /// <summary>
        /// Only Alpha and Beta are listed under DEPENDENCIES, so Gamma is expected without the
        /// direct flag, even though Alpha's PODS entry names it as a child.
        /// </summary>
        private const string PodfileLock = "PODS:\n  - Alpha (1.0.0):\n    - Gamma (~> 0.3)\n  - Beta (2.1.0)\n  - Gamma (0.3.1)\n\n" +
                                           "DEPENDENCIES:\n  - Alpha (= 1.0.0)\n  - Beta (= 2.1.0)\n\nSPEC REPOS:\n  trunk:\n    - Alpha\n\nCOCOAPODS: 1.15.2\n";

        /// <summary>
        /// The pod and swift stand-ins, copied beside the tests, are on the PATH the program starts with.
        /// </summary>
        static AppleResolutionTests() =>
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppContext.BaseDirectory, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        [Fact]
        public void PodfilesResolveFromTheirLockOrFromPodInstall()
        {
            var folder = ProgramRun.NewFolder();
            ProgramRun.Write(folder, "project/given/Podfile", "target 'App' do\n  pod 'Alpha', '1.0.0'\n  pod 'Beta', '2.1.0'\nend\n");
            ProgramRun.Write(folder, "project/given/Podfile.lock", PodfileLock);
            // This Podfile has no lock and names its pods by :path, with podspec.json files beside
            // it; it is expected to give the same tree as the locked Podfile in "given".
            ProgramRun.Write(folder, "project/installed/Podfile", "target 'App' do\n  pod 'Alpha', :path => 'Pods/Alpha'\n  pod 'Beta', :path => 'Pods/Beta'\nend\n");
            ProgramRun.Write(folder, "project/installed/Pods/Alpha/Alpha.podspec.json", "{\"name\": \"Alpha\", \"version\": \"1.0.0\", \"dependencies\": {\"Gamma\": [\"~> 0.3\"]}}");
            ProgramRun.Write(folder, "project/installed/Pods/Beta/Beta.podspec.json", "{\"name\": \"Beta\", \"version\": \"2.1.0\"}");
            ProgramRun.Write(folder, "project/installed/Pods/Gamma/Gamma.podspec.json", "{\"name\": \"Gamma\", \"version\": \"0.3.1\"}");
            // Delta has no podspec anywhere, and the expected status names the pod install command
            // with the extra --no-repo-update parameter passed through --cocoapods-parameters.
            ProgramRun.Write(folder, "project/unknown/Podfile", "pod 'Delta', :path => 'Pods/Delta'\n");
            ProgramRun.Write(folder, "project/broken/Podfile", "pod 'Alpha'\n");
            // The PODS entry has no version in parentheses; the expected failure carries the
            // analyzer's index-out-of-bounds message.
            ProgramRun.Write(folder, "project/broken/Podfile.lock", "PODS:\n  - Alpha\n");

            var results = ProgramRun.Scan(folder, "project", "apple", "--cocoapods-parameters=--no-repo-update");

            var tree = new[] {"Alpha:Alpha@1.0.0 direct [Gamma:Gamma]", "Beta:Beta@2.1.0 direct []", "Gamma:Gamma@0.3.1  []"};
            Assert.Equal(tree, JavascriptManagersTests.Dependencies(results["given/Podfile"]));
            Assert.Equal(tree, JavascriptManagersTests.Dependencies(results["installed/Podfile"]));
            Assert.Equal(("FailedToResolve", "Failed to run pod install --allow-root --no-repo-update command"), ProgramRun.Status(results["unknown/Podfile"]));
            Assert.Equal(("FailedToResolve", "CocoaPodsAnalyzer failed - Index was outside the bounds of the array."), ProgramRun.Status(results["broken/Podfile"]));
        }

        [Fact]
        public void PodfileLockPodsGetTheirVersionChildrenAndDirectFlag()
        {
            // Slashed pod names split into group and name, so "Firebase/Core" becomes
            // Firebase:Core with its quotes removed, while Alamofire becomes Alamofire:Alamofire.
            // The direct flag comes from DEPENDENCIES, so Firebase:CoreOnly is the only pod
            // without it.
            var pods = new PodfileLockParser().ParsePodfileLock(
                "PODS:\n  - \"Firebase/Core (10.1.0)\":\n    - Firebase/CoreOnly (= 10.1.0)\n  - Firebase/CoreOnly (10.1.0)\n  - Alamofire (5.8.0)\n\n" +
                "DEPENDENCIES:\n  - Alamofire (~> 5.8)\n  - \"Firebase/Core\"\n\nSPEC REPOS:\n  trunk:\n    - Firebase\n");

            Assert.Equal(new[] {"Alamofire:Alamofire@5.8.0 direct []", "Firebase:Core@10.1.0 direct [Firebase:CoreOnly]", "Firebase:CoreOnly@10.1.0  []"},
                pods.Values.Select(p => Describe(p, p.Children.Select(c => c.Name))).OrderBy(p => p));
        }

        [Fact]
        public void CartfilesResolveThroughTheGitHubApi()
        {
            using var gitHub = new GitHubApi();
            // The environment variable is set for the whole process and is not reset after the
            // test.
            Environment.SetEnvironmentVariable("GITHUB_API_URL", gitHub.Url);
            var folder = ProgramRun.NewFolder();
            // The comment line is ignored, and the resolved file pins Networking to v1.0.0. The
            // expected result also shows Logging 1.0 as Networking's transitive child.
            ProgramRun.Write(folder, "project/app/Cartfile", "# The sample's libraries\ngithub \"sample/Networking\" ~> 1.0\ngithub \"sample/TestKit\" \"main\"\n");
            ProgramRun.Write(folder, "project/app/Cartfile.resolved", "github \"sample/Networking\" \"v1.0.0\"\ngithub \"sample/TestKit\" \"main\"\n");
            // With no constraint at all, the expected version is the literal "latest".
            ProgramRun.Write(folder, "project/latest/Cartfile", "github \"sample/TestKit\"\n");
            // "one" cannot be read as a version, so only the prefix of the analyzer's failure
            // message is checked.
            ProgramRun.Write(folder, "project/broken/Cartfile", "github \"sample/Networking\" ~> one\n");
            // In the expected name of the git entry, each slash of its URL becomes a colon
            // ("https:::example.com:kit.git"), and the Cartfile as a whole is expected to report
            // PartialResults.
            ProgramRun.Write(folder, "project/major/Cartfile", "github \"sample/Formatting\" ~> 2\ngit \"https://example.com/kit.git\" \"1.0\"\n");
            // A three-part ~> constraint is expected to resolve to exactly 2.0.5, which is the
            // constraint's own version.
            ProgramRun.Write(folder, "project/patch/Cartfile", "github \"sample/Formatting\" ~> 2.0.5\n");

            var results = ProgramRun.Scan(folder, "project", "apple");

            Assert.Equal(new[] {"sample:Logging@1.0  []", "sample:Networking@v1.0.0 direct [sample:Logging]", "sample:TestKit@main direct []"},
                JavascriptManagersTests.Dependencies(results["app/Cartfile"]));
            Assert.Equal(new[] {"sample:TestKit@latest direct []"}, JavascriptManagersTests.Dependencies(results["latest/Cartfile"]));
            var (status, message) = ProgramRun.Status(results["broken/Cartfile"]);
            Assert.Equal("FailedToResolve", status);
            Assert.StartsWith("CarthageAnalyzer failed - ", message);
            // Formatting's lowest release at or above the constraint is v2.1.0, whose Cartfile names Logging, though v1.0.1 was published last.
            Assert.Equal(new[] {"https:::example.com:kit.git@1.0 direct []", "sample:Formatting@2 direct [sample:Logging]", "sample:Logging@1.0  []"},
                JavascriptManagersTests.Dependencies(results["major/Cartfile"]));
            Assert.Equal("PartialResults", (string) results["major/Cartfile"]["DependencyResolverStatus"]);
            Assert.Equal(new[] {"sample:Formatting@2.0.5 direct [sample:Logging]", "sample:Logging@1.0  []"}, JavascriptManagersTests.Dependencies(results["patch/Cartfile"]));
        }

        [Fact]
        public void CartfileLinesGiveTheirSourceAndVersionConstraint()
        {
            // The constraint forms map as follows: ~> gives CompatibleWith, >= gives AtLeast and
            // == gives Exactly. A quoted version gives Exactly with its quotes kept in the
            // reference, a quoted branch gives GitReference, and a missing constraint gives Any
            // with an empty reference.
            var lines = new[]
            {
                "github \"sample/Networking\" ~> 1.2", "github \"sample/Logging\" >= 1.0", "git \"https://example.com/kit.git\" == 2.0.1",
                "github \"sample/Formatting\" \"0.3.0\"", "github \"sample/TestKit\" \"main\"", "binary \"https://example.com/sdk.json\""
            };

            var packages = lines.Select(line => PackageFactory.LoadPackage(PackageOrigin.Regular, line)).ToList();

            Assert.Equal(new[]
                {
                    "Github \"sample/Networking\" CompatibleWith 1.2", "Github \"sample/Logging\" AtLeast 1.0", "Git \"https://example.com/kit.git\" Exactly 2.0.1",
                    "Github \"sample/Formatting\" Exactly \"0.3.0\"", "Github \"sample/TestKit\" GitReference \"main\"", "Binary \"https://example.com/sdk.json\" Any "
                },
                packages.Select(p => $"{p.RepositoryType} {p.Url} {p.VersionConstraint.Kind()} {Reference(p)}"));
            // A comment line, even with leading spaces, yields no package rather than throwing.
            Assert.Null(PackageFactory.LoadPackage(PackageOrigin.Regular, "  # a comment"));
            // Versions compare part by part as numbers, so 1.10.0 beats 1.9.0 and 1.2.11; an
            // ordinal string comparison would pick 1.9.0 instead.
            Assert.Equal("1.10.0", new[] {"1.9.0", "1.10.0", "1.2.11"}.Select(CarthageVersion.Parse).Max()!.ToString());
        }

        [Fact]
        public void PackageSwiftResolvesItsLocalPackages()
        {
            var folder = ProgramRun.NewFolder();
            // The relative paths resolve from project/app, so "../../libs/A" points to the
            // folder's libs/A. A's "../C" in turn reaches libs/C, which is expected as a
            // non-direct child of A, with every version "unspecified".
            ProgramRun.Write(folder, "project/app/Package.swift", Manifest("App", "../../libs/A", "../../libs/B"));
            ProgramRun.Write(folder, "libs/A/Package.swift", Manifest("A", "../C"));
            ProgramRun.Write(folder, "libs/B/Package.swift", Manifest("B"));
            ProgramRun.Write(folder, "libs/C/Package.swift", Manifest("C"));
            // The manifest stops inside the dependencies list, and the expected failure names the
            // swift package show-dependencies command.
            ProgramRun.Write(folder, "project/broken/Package.swift", "// swift-tools-version:5.5\nlet package = Package(name: \"Broken\", dependencies: [\n");

            var results = ProgramRun.Scan(folder, "project", "apple");

            Assert.Equal(new[] {"A@unspecified direct [C]", "B@unspecified direct []", "C@unspecified  []"}, JavascriptManagersTests.Dependencies(results["app/Package.swift"]));
            Assert.Equal(("FailedToResolve", "Failed to run swift package show-dependencies --format json command"), ProgramRun.Status(results["broken/Package.swift"]));
        }

        [Fact]
        public void SwiftPmReportsNameGitHubPackagesByTheirRepositoryAndLocalOnesByTheirName()
        {
            var service = new DependencyResolutionService();

            // The report starts with a "Fetching" line before the JSON. The root package App does
            // not appear in the results, and a GitHub URL is named owner:repository with any
            // trailing ".git" dropped, while the local Helpers keeps its plain name.
            SwiftPmReportParser.ResolveReport("Fetching https://github.com/apple/swift-log.git\n{\"name\": \"App\", \"url\": \"/projects/App\", \"version\": \"unspecified\", \"dependencies\": [" +
                "{\"name\": \"swift-log\", \"url\": \"https://github.com/apple/swift-log.git\", \"version\": \"1.5.3\", \"dependencies\": [" +
                "{\"name\": \"swift-atomics\", \"url\": \"https://github.com/apple/swift-atomics\", \"version\": \"1.2.0\", \"dependencies\": []}]}," +
                "{\"name\": \"Helpers\", \"url\": \"/projects/Helpers\", \"version\": \"unspecified\", \"dependencies\": []}]}", service);

            // Ordinal ordering puts the upper-case "Helpers" before the lower-case "apple:"
            // entries.
            Assert.Equal(new[] {"Helpers@unspecified direct []", "apple:swift-atomics@1.2.0  []", "apple:swift-log@1.5.3 direct [apple:swift-atomics]"},
                ((DependencyResolutionResultV1) service.EndDependencyResolutionOldTree()).Dependencies.Select(d => Describe(d, d.Children.Select(c => c.Name))).OrderBy(d => d, StringComparer.Ordinal));
        }

        private static string Describe(ResolvedDependency dependency, IEnumerable<string> children) =>
            $"{dependency.Id.Name}@{dependency.Id.Version} {(dependency.IsDirect ? "direct" : "")} [{string.Join(",", children)}]";

        private static string Reference(CarthagePackage package)
        {
            // The constraint deconstructs into a kind and a reference, and only the reference text
            // is kept, verbatim, for example the quoted "0.3.0".
            var (_, reference) = package.VersionConstraint;
            return reference;
        }

        /// <summary>
        /// Builds a minimal tools-version 5.5 manifest with one .package(path:) entry per argument;
        /// with no arguments, the dependencies list is empty.
        /// </summary>
        private static string Manifest(string name, params string[] localPackages) =>
            $"// swift-tools-version:5.5\nimport PackageDescription\n\nlet package = Package(\n    name: \"{name}\",\n    dependencies: [\n" +
            string.Concat(localPackages.Select(p => $"        .package(path: \"{p}\"),\n")) + "    ]\n)\n";
    }
}
