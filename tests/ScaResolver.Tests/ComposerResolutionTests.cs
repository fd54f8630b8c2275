/*
 * Covers Composer resolution end to end and in its parts. The first test builds local packages
 * under a packages folder and projects whose composer.json files reach them through a path
 * repository with Packagist turned off. It then scans those projects with a lock file, without
 * one, and with -i; ProgramRun.Scan returns results keyed by manifest path relative to the scanned
 * project. The second test feeds hand-written tree and list outputs straight into
 * ComposerDependenciesProvider, and the third checks that ComposerService strips a UTF-8 byte
 * order mark.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver;
using Xunit;

namespace ScaResolver.Tests
{
    public class ComposerResolutionTests
    {
        [Fact]
        public void AComposerJsonResolvesThroughPathRepositoriesToTheTreeWithTheDevFlag()
        {
            var folder = ProgramRun.NewFolder();
            // alpha and epsilon both require gamma, so gamma is expected only as a transitive
            // child, never as a direct entry.
            WritePackage(folder, "alpha", "1.2.0", "demo/gamma");
            WritePackage(folder, "beta", "2.0.1");
            WritePackage(folder, "gamma", "3.1.0");
            WritePackage(folder, "delta", "0.4.0");
            WritePackage(folder, "epsilon", "1.0.0", "demo/gamma");
            // The shared project manifest: alpha and beta for production, and delta only as a
            // development requirement.
            const string project = "\"require\": {\"demo/alpha\": \"^1.2\", \"demo/beta\": \"^2.0\"}, \"require-dev\": {\"demo/delta\": \"^0.4\"}";
            // Projects sit one level below the root, so their path repository is reached with
            // "..", and the nested ones with "../..".
            Write(folder, "first", project, "..");
            // demo/nowhere exists in no repository, so installing this nested project fails and
            // its manifest alone is reported as FailedToResolve while the other projects in the
            // same scan still resolve.
            Write(folder, Path.Combine("first", "missing"), "\"require\": {\"demo/alpha\": \"^1.2\", \"demo/nowhere\": \"^1.0\"}", "../..");
            Write(folder, Path.Combine("first", "shared"), "\"require\": {\"demo/alpha\": \"*\", \"demo/epsilon\": \"*\"}", "../..");

            var first = ProgramRun.Scan(folder, "first", "composer");
            // A lock made by the first scan pins beta where it was; without a lock, the newer one is taken.
            Write(folder, "locked", project, "..");
            // The lock written by the first scan is copied before beta 2.0.2 is added, so it still
            // records 2.0.1.
            File.Copy(Path.Combine(folder, "first", "composer.lock"), Path.Combine(folder, "locked", "composer.lock"));
            WritePackage(folder, "beta", "2.0.2");
            var locked = ProgramRun.Scan(folder, "locked", "composer");
            Write(folder, "plain", project, "..");
            // -i leaves out development requirements, so delta should vanish; with no lock, the
            // newest matching beta, 2.0.2, is installed.
            var withoutDev = ProgramRun.Scan(folder, "plain", "composer", "-i");

            // Each line is name@version, then "direct" for a requirement of the project and "dev"
            // for a development one, then the children's names in brackets. gamma is only
            // transitive, hence the double space.
            var tree = new[] {"demo/alpha@1.2.0 direct [demo/gamma]", "demo/beta@2.0.1 direct []", "demo/delta@0.4.0 direct dev []", "demo/gamma@3.1.0  []"};
            Assert.Equal(tree, JavascriptManagersTests.Dependencies(first["composer.json"]));
            Assert.Equal(("FailedToResolve", "Composer package manager failed - Failed to install Composer dependencies"),
                ProgramRun.Status(first[Path.Combine("missing", "composer.json")]));
            Assert.Equal(new[] {"demo/alpha@1.2.0 direct [demo/gamma]", "demo/epsilon@1.0.0 direct [demo/gamma]", "demo/gamma@3.1.0  []"},
                JavascriptManagersTests.Dependencies(first[Path.Combine("shared", "composer.json")]));
            Assert.Equal(tree, JavascriptManagersTests.Dependencies(locked["composer.json"]));
            // The copied composer.lock is itself reported as a manifest entry, marked as one that
            // is not resolved on its own.
            Assert.Equal("ShouldNotBeResolved", (string) locked["composer.lock"]["DependencyResolverStatus"]);
            Assert.Equal(new[] {"demo/alpha@1.2.0 direct [demo/gamma]", "demo/beta@2.0.2 direct []", "demo/gamma@3.1.0  []"},
                JavascriptManagersTests.Dependencies(withoutDev["composer.json"]));
        }

        [Fact]
        public void TheTreeGivesDirectAndTransitivePackagesWithTheListedVersionsAndDevWhenMissingWithoutDev()
        {
            var parser = new JsonParser();
            // The tree output nests requires inside each package. Versions there are constraints
            // such as ^3.0, and it includes php and ext-json entries, which the expected result
            // leaves out.
            var tree = parser.ParseString<ComposerTreeResult>("{\"installed\": [" +
                "{\"name\": \"demo/alpha\", \"version\": \"1.2.0\", \"requires\": [{\"name\": \"demo/gamma\", \"version\": \"^3.0\", \"requires\": [{\"name\": \"ext-json\", \"version\": \"*\"}]}, {\"name\": \"php\", \"version\": \">=7\"}]}," +
                "{\"name\": \"demo/delta\", \"version\": \"0.4.0\"}]}");
            // all lists every installed package with its real version, and production is the same
            // listing without development packages. delta is absent from production, so it is
            // expected to come out as dev.
            var all = parser.ParseString<ComposerListResult>("{\"installed\": [{\"name\": \"demo/alpha\", \"direct-dependency\": true, \"version\": \"1.2.0\"}, " +
                "{\"name\": \"demo/delta\", \"version\": \"0.4.0\"}, {\"name\": \"demo/gamma\", \"version\": \"3.1.0\"}]}");
            var production = parser.ParseString<ComposerListResult>("{\"installed\": [{\"name\": \"demo/alpha\", \"version\": \"1.2.0\"}, {\"name\": \"demo/gamma\", \"version\": \"3.1.0\"}]}");
            var resolution = new DependencyResolutionService();
            var extracted = new Dictionary<ResolvedDependencyId, ResolvedDependencyV2>();

            // Each top-level tree entry goes to the provider with both listings, the shared
            // resolution service and a dictionary that collects what has already been extracted.
            foreach (var dependency in tree.Dependencies)
            {
                new ComposerDependenciesProvider().ResolveDependency(dependency, all, production, resolution, extracted);
            }

            // gamma appears once, with 3.1.0 from the listing rather than the ^3.0 constraint.
            // delta is direct, though the listing gives it no direct-dependency flag, because it
            // is top level in the tree.
            Assert.Equal(new[] {"demo/alpha@1.2.0 direct demo/gamma", "demo/delta@0.4.0 direct dev ", "demo/gamma@3.1.0  "},
                ((DependencyResolutionResultV1) resolution.EndDependencyResolutionOldTree()).Dependencies
                .Select(d => $"{d.Id.Name}@{d.Id.Version} {(d.IsDirect ? "direct" : "")}{(d.IsDevelopment ? " dev" : "")} {string.Join(",", d.Children.Select(c => c.Name))}")
                .OrderBy(d => d));
        }

        [Fact]
        public void AByteOrderMarkIsStrippedFromComposerJsonEvenWithoutSpaceToTrim()
        {
            var composerJson = Path.Combine(ProgramRun.NewFolder(), "composer.json");
            // The file holds the three byte order mark bytes and then "{}" with no white space
            // after it, the case the test is named for.
            File.WriteAllBytes(composerJson, new byte[] {0xEF, 0xBB, 0xBF}.Concat("{}"u8.ToArray()).ToArray());

            // All five constructor arguments are null, since only the byte order mark removal is
            // exercised; it must leave exactly the bytes of "{}".
            new ComposerService(null, null, null, null, null).RemoveBomEncode(composerJson);

            Assert.Equal("{}"u8.ToArray(), File.ReadAllBytes(composerJson));
        }

        /// <summary>
        /// A project whose packages come only from the path repository beside it, since Packagist is not reachable.
        /// </summary>
        private static void Write(string folder, string project, string requires, string up)
        {
            Directory.CreateDirectory(Path.Combine(folder, project));
            // The repositories list the path repository first and then {"packagist.org": false},
            // which disables Composer's default repository. requires is spliced in raw as further
            // top-level members.
            File.WriteAllText(Path.Combine(folder, project, "composer.json"),
                $"{{\"name\": \"demo/project\", \"repositories\": [{{\"type\": \"path\", \"url\": \"{up}/packages/*\"}}, {{\"packagist.org\": false}}], {requires}}}");
        }

        private static void WritePackage(string folder, string name, string version, params string[] requires)
        {
            Directory.CreateDirectory(Path.Combine(folder, "packages", name));
            // Each package states its version in its own composer.json, which is where a path
            // repository takes the version from. Every requirement gets the constraint "*".
            File.WriteAllText(Path.Combine(folder, "packages", name, "composer.json"),
                $"{{\"name\": \"demo/{name}\", \"version\": \"{version}\", \"require\": {{{string.Join(", ", requires.Select(r => $"\"{r}\": \"*\""))}}}}}");
        }
    }
}
