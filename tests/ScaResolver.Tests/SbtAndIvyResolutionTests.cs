/*
 * Exercises sbt and Ivy dependency resolution, both end to end through the scanner and directly
 * through the graph, report and fallback classes. The end-to-end tests build a throwaway file
 * repository next to a project folder, run ProgramRun.Scan over the project, and read the
 * per-manifest results keyed by paths relative to that folder. The fallback tests write
 * placeholder modules under the real user profile's .ivy2/local folder, so each one uses a
 * GUID-suffixed organisation and removes what it created. Describe flattens resolved dependencies
 * into sorted strings, so the expected arrays do not depend on the order the resolvers return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.DependencyManagerServices.Sbt;
using Peldera.SourceResolver.UserManagement;
using Xunit;

namespace ScaResolver.Tests
{
    public class SbtAndIvyResolutionTests
    {
        [Fact]
        public void BuildSbtFilesResolveThroughSbtFromALocalRepository()
        {
            // The repository sits beside the project folder, and the scan is pointed only at the
            // project, so the repository's POMs are never scanned as manifests.
            var folder = ProgramRun.NewFolder();
            var repository = Path.Combine(folder, "repository");
            // Only liba has a dependency, on libc, so libc is reached only transitively and is
            // expected without the direct flag.
            foreach (var (artifact, dependency) in new[] {("liba", "libc"), ("libb", null), ("libc", null), ("testlib", null)})
            {
                // Follows the Maven layout group/artifact/version/artifact-version.pom, which sbt
                // expects from a resolver given as a file URI.
                ProgramRun.Write(Path.Combine(repository, "com", "example", artifact, "1.0"), $"{artifact}-1.0.pom",
                    $"<project><groupId>com.example</groupId><artifactId>{artifact}</artifactId><version>1.0</version><dependencies>" +
                    (dependency == null ? "" : $"<dependency><groupId>com.example</groupId><artifactId>{dependency}</artifactId><version>1.0</version></dependency>") +
                    "</dependencies></project>");
            }
            var project = Path.Combine(folder, "project");
            // Three kinds of entry are checked. The resolver URL is the repository's file URI. The
            // scalaVersion setting makes scala-library 2.12.10 show up as a direct dependency. The
            // % Test configuration on testlib produces the dev flag in the expected output.
            ProgramRun.Write(project, Path.Combine("good", "build.sbt"), $"name := \"app\"\nscalaVersion := \"2.12.10\"\nresolvers += \"local\" at \"{new Uri(repository)}\"\n" +
                "libraryDependencies ++= Seq(\n  \"com.example\" % \"liba\" % \"1.0\",\n  \"com.example\" % \"libb\" % \"1.0\",\n  \"com.example\" % \"testlib\" % \"1.0\" % Test\n)\n");
            // The plugin points at a module that the repository does not hold; the assertion after
            // the scan shows this file is left exactly as written.
            const string plugins = "addSbtPlugin(\"com.example\" % \"other\" % \"1.0\")";
            ProgramRun.Write(project, Path.Combine("good", "project", "plugins.sbt"), plugins);
            // scalaTestModule is defined nowhere, so sbt cannot compile this build and the
            // manifest is expected to report FailedToResolve with the compile message.
            ProgramRun.Write(project, Path.Combine("broken", "build.sbt"), "libraryDependencies += scalaTestModule\n");

            var results = ProgramRun.Scan(folder, "project", "sbt");

            Assert.Equal(new[]
            {
                "com.example:liba@1.0 direct [com.example:libc]", "com.example:libb@1.0 direct []", "com.example:libc@1.0  []",
                "com.example:testlib@1.0 direct dev []", "org.scala-lang:scala-library@2.12.10 direct []"
            }, JavascriptManagersTests.Dependencies(results[Path.Combine("good", "build.sbt")]));
            Assert.Equal("FullResults", (string) results[Path.Combine("good", "build.sbt")]["DependencyResolverStatus"]);
            Assert.Equal(plugins, File.ReadAllText(Path.Combine(project, "good", "project", "plugins.sbt")));
            // The scan must leave no .sbtopts file behind in the project folder.
            Assert.False(File.Exists(Path.Combine(project, "good", ".sbtopts")));
            var broken = results[Path.Combine("broken", "build.sbt")];
            Assert.Equal(("FailedToResolve", "Sbt package manager failed - Failed to compile sbt at " + Path.Combine(project, "broken")), ProgramRun.Status(broken));
        }

        [Fact]
        public void DotGraphsNestTheModulesAndFollowEvictedVersionsToTheirWinner()
        {
            var graph = SbtTextTreeRow.Parse("digraph \"dependency-graph\" {\n" +
                "    \"app:app_2.12:1.0\"[label=<app<BR/><B>app_2.12</B><BR/>1.0> style=\"\"]\n" +
                "    \"app:app_2.12:1.0\" -> \"com.example:liba:1.0\"\n" +
                "    \"app:app_2.12:1.0\" -> \"com.example:libb:1.0\"\n" +
                "    \"com.example:liba:1.0\" -> \"com.example:libc:1.0\"\n" +
                "    \"com.example:libc:1.0\" -> \"com.example:libc:2.0\" [label=\"Evicted By\" style=\"stroke-dasharray: 5, 5\"]\n" +
                "    \"com.example:libb:1.0\" -> \"com.example:libc:2.0\"\n}\n");

            // Every node of the graph is reachable, so the parse is expected to be complete rather
            // than partial.
            Assert.False(graph.IsPartialResult);
            Assert.Equal(new[] {"com.example:liba@1.0 direct [com.example:libc]", "com.example:libb@1.0 direct [com.example:libc]", "com.example:libc@2.0  []"},
                Describe(TextTreeDependencyResolver<SbtTextTreeRow>.ResolveTreeDependencies(graph.Dependencies)));
        }

        [Fact]
        public void TheSbtFallbackWritesAPlaceholderModuleIntoTheUsersLocalIvyRepository()
        {
            // The folder is created under the real user profile, so a unique organisation keeps
            // this test clear of existing modules and of parallel runs.
            var organisation = "dormevia.test" + Guid.NewGuid().ToString("N");
            var fallback = new SbtFallbackService(new DefaultUserContext(new ScanArguments()), LogManager.GetLogger(typeof(SbtAndIvyResolutionTests)));

            // Reads the organisation, module and revision from sbt's module not found line in the
            // form org#module;revision and returns one folder per organisation created.
            var folders = fallback.GenerateFallbackFiles($"[warn] \tmodule not found: {organisation}#gone;1.0\n").ToList();
            var module = Path.Combine(folders.Single(), "gone", "1.0");
            // The placeholder is an ivys/ivy.xml descriptor plus a jar with no entries; both are
            // read before removal because removal deletes the organisation folder.
            var descriptor = File.ReadAllText(Path.Combine(module, "ivys", "ivy.xml"));
            using (var jar = ZipFile.OpenRead(Path.Combine(module, "jars", "gone.jar")))
            {
                Assert.Empty(jar.Entries);
            }
            fallback.RemoveFallbackFiles(folders);

            // The returned folder is the organisation folder itself, not the module folder.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ivy2", "local", organisation), folders.Single());
            Assert.Contains($"<info organisation=\"{organisation}\" module=\"gone\" revision=\"1.0\"", descriptor);
            Assert.False(Directory.Exists(folders.Single()));
        }

        [Fact]
        public void TheSbtFallbackLeavesTheOtherModulesOfTheOrganisation()
        {
            var organisation = "dormevia.test" + Guid.NewGuid().ToString("N");
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ivy2", "local", organisation);
            // A module that already exists in the same organisation before the fallback runs;
            // removal must delete only the generated module and keep this one.
            var kept = Directory.CreateDirectory(Path.Combine(local, "kept", "2.0", "ivys")).FullName;
            var fallback = new SbtFallbackService(new DefaultUserContext(new ScanArguments()), LogManager.GetLogger(typeof(SbtAndIvyResolutionTests)));

            fallback.RemoveFallbackFiles(fallback.GenerateFallbackFiles($"[warn] \tmodule not found: {organisation}#gone;1.0\n").ToList());

            Assert.True(Directory.Exists(kept));
            Assert.False(Directory.Exists(Path.Combine(local, "gone")));
            // Removal keeps the organisation folder while other modules remain in it, so the test
            // deletes it itself.
            Directory.Delete(local, true);
        }

        [Fact]
        public void IvyModulesResolveThroughAntFromALocalFilesystemResolver()
        {
            var folder = ProgramRun.NewFolder();
            var repository = Path.Combine(folder, "repository");
            // Uses the layout organisation/module/revision/ivy.xml, which the ivy pattern in the
            // settings below resolves.
            foreach (var (module, dependency) in new[] {("liba", "libc"), ("libb", null), ("libc", null)})
            {
                ProgramRun.Write(Path.Combine(repository, "com.example", module, "1.0"), "ivy.xml", IvyModule(module, dependency));
            }
            // Puts the cache inside the temporary folder so the resolve does not read or fill the
            // user's own Ivy cache.
            var settings = $"<ivysettings><settings defaultResolver=\"local\"/><caches defaultCacheDir=\"{Path.Combine(folder, "cache")}\"/>" +
                $"<resolvers><filesystem name=\"local\"><ivy pattern=\"{repository}/[organisation]/[module]/[revision]/ivy.xml\"/></filesystem></resolvers></ivysettings>";
            // This build only defines a resolve target; the failure message expects a different
            // target name, and the loop at the end checks that the file still holds exactly this
            // text afterwards.
            const string build = "<project name=\"app\" xmlns:ivy=\"antlib:org.apache.ivy.ant\"><target name=\"resolve\"><ivy:resolve/></target></project>";
            var project = Path.Combine(folder, "project");
            // The missing module asks for nosuch, which the repository lacks, so its ant run fails
            // while good resolves.
            foreach (var (module, dependencies) in new[] {("good", new[] {"liba", "libb"}), ("missing", new[] {"liba", "nosuch"})})
            {
                ProgramRun.Write(project, Path.Combine(module, "ivy.xml"), IvyModule("app", dependencies));
                ProgramRun.Write(project, Path.Combine(module, "build.xml"), build);
                ProgramRun.Write(project, Path.Combine(module, "ivysettings.xml"), settings);
            }

            // Debian's ivy is not on ant's class path: the additional parameters give it.
            var results = ProgramRun.Scan(folder, "project", "ivy", "--ivy-parameters=-lib /usr/share/java/ivy.jar");

            Assert.Equal(new[] {"com.example:liba@1.0 direct [com.example:libc]", "com.example:libb@1.0 direct []", "com.example:libc@1.0  []"},
                JavascriptManagersTests.Dependencies(results[Path.Combine("good", "ivy.xml")]));
            Assert.Equal("FullResults", (string) results[Path.Combine("good", "ivy.xml")]["DependencyResolverStatus"]);
            var missing = results[Path.Combine("missing", "ivy.xml")];
            // The failure message repeats the whole command: the build file path relative to the
            // scan folder, followed by the extra ivy parameters.
            Assert.Equal(("FailedToResolve", $"Failed to run \"ant -file {Path.Combine("missing", "build.xml")} generateIvyReportsForDependencyScan -lib /usr/share/java/ivy.jar\" command"),
                ProgramRun.Status(missing));
            foreach (var module in new[] {"good", "missing"})
            {
                Assert.Equal(build, File.ReadAllText(Path.Combine(project, module, "build.xml")));
                // No ivyReports folder may remain in either module after the scan, whether it
                // failed or succeeded.
                Assert.False(Directory.Exists(Path.Combine(project, module, "ivyReports")));
            }
        }

        [Fact]
        public void IvyReportsGiveTheChosenRevisionsWithTheirCallers()
        {
            var reports = ProgramRun.NewFolder();
            // libc has revision 2.0 chosen and 1.0 marked evicted, so only 2.0 is expected. libc
            // counts as direct because app is among its callers, and liba lists libc as its child
            // through the caller entry.
            ProgramRun.Write(reports, "com.example-app-default.xml",
                "<ivy-report version=\"1.0\"><info organisation=\"com.example\" module=\"app\" revision=\"1.0\"/><dependencies>" +
                "<module organisation=\"com.example\" name=\"liba\"><revision name=\"1.0\"><caller organisation=\"com.example\" name=\"app\" callerrev=\"1.0\"/></revision></module>" +
                "<module organisation=\"com.example\" name=\"libc\"><revision name=\"2.0\"><caller organisation=\"com.example\" name=\"liba\" callerrev=\"1.0\"/>" +
                "<caller organisation=\"com.example\" name=\"app\" callerrev=\"1.0\"/></revision>" +
                "<revision name=\"1.0\" evicted=\"latest-revision\"><caller organisation=\"com.example\" name=\"liba\" callerrev=\"1.0\"/></revision></module>" +
                "</dependencies></ivy-report>");

            // Takes the folder that holds the report files and returns a dictionary whose values
            // are the resolved dependencies.
            var dependencies = new IvyReportFileParser(LogManager.GetLogger(typeof(SbtAndIvyResolutionTests))).ResolveReportFile(reports);

            Assert.Equal(new[] {"com.example:liba@1.0 direct [com.example:libc]", "com.example:libc@2.0 direct []"}, Describe(dependencies.Values));
        }

        private static string[] Describe(IEnumerable<ResolvedDependencyV1> dependencies) =>
            dependencies.Select(d => $"{d.Id.Name}@{d.Id.Version} {(d.IsDirect ? "direct" : "")}{(d.IsDevelopment ? " dev" : "")} [{string.Join(",", d.Children.Select(c => c.Name))}]")
                .OrderBy(d => d).ToArray();

        /// <summary>
        /// Null names are skipped, so a tuple with no dependency yields an empty dependencies
        /// element; every module is com.example at revision 1.0.
        /// </summary>
        private static string IvyModule(string module, params string[] dependencies) =>
            $"<ivy-module version=\"2.0\"><info organisation=\"com.example\" module=\"{module}\" revision=\"1.0\"/><publications/><dependencies>" +
            string.Concat(dependencies.Where(d => d != null).Select(d => $"<dependency org=\"com.example\" name=\"{d}\" rev=\"1.0\"/>")) +
            "</dependencies></ivy-module>";
    }
}
