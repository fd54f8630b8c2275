/*
 * Covers Go module resolution. The first test writes modules a, b and c and a project module, each
 * pointing at its siblings through replace directives. It adds a broken go.mod with an unclosed
 * require block, then scans with go barred from any module proxy. The second test feeds go mod
 * graph style text directly into GoModulesParserService.ParseGraph and checks the tree it builds
 * in a DependencyResolutionService.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.DependencyManagerServices.GoModules;
using Xunit;

namespace ScaResolver.Tests
{
    public class GoModulesResolutionTests
    {
        [Fact]
        public void AGoModResolvesToTheGraphOfItsLocalModules()
        {
            var folder = ProgramRun.NewFolder();
            // a requires c, and the project requires a and b, so c is expected only as a
            // transitive child of a.
            WriteModule(folder, "a", ("c", "v0.3.0"));
            WriteModule(folder, "b");
            WriteModule(folder, "c");
            WriteModule(folder, "project", ("a", "v1.0.0"), ("b", "v1.2.0"));
            // The require block is never closed, so go cannot read this module. The empty go.sum
            // beside it is reported as a file that is not resolved on its own.
            ProgramRun.Write(folder, Path.Combine("project", "broken", "go.mod"), "module example.com/broken\n\nrequire (\n\texample.com/a v1.0.0\n");
            ProgramRun.Write(folder, Path.Combine("project", "broken", "go.sum"), "");
            // No module proxy is reachable: the modules are found through their replace directives.
            Environment.SetEnvironmentVariable("GOFLAGS", "-mod=mod");
            Environment.SetEnvironmentVariable("GOPROXY", "off");

            var results = ProgramRun.Scan(folder, "project", "go");

            Assert.Equal(new[] {"example.com/a@v1.0.0 direct [example.com/c]", "example.com/b@v1.2.0 direct []", "example.com/c@v0.3.0  []"},
                JavascriptManagersTests.Dependencies(results["go.mod"]));
            Assert.Equal("FullResults", (string) results["go.mod"]["DependencyResolverStatus"]);
            var broken = results[Path.Combine("broken", "go.mod")];
            Assert.Equal(("FailedToResolve", "Failed to run go mod graph command"), ProgramRun.Status(broken));
            Assert.Equal("ShouldNotBeResolved", (string) results[Path.Combine("broken", "go.sum")]["DependencyResolverStatus"]);
        }

        [Fact]
        public void GraphLinesFromTheMainModuleAreDirectAndTheOthersNestUnderTheirParent()
        {
            var service = new DependencyResolutionService();

            // Each line holds a parent and a child separated by a space. A parent without @version
            // is the main module, so its children are direct.
            new GoModulesParserService(LogManager.GetLogger(typeof(GoModulesResolutionTests))).ParseGraph(service,
                "example.com/app example.com/a@v1.0.0\r\n" +
                "example.com/app example.com/x@v2.0.0+incompatible\n" +
                "example.com/a@v1.0.0 example.com/c@v0.3.0\n" +
                "example.com/c@v0.3.0 example.com/b@v1.0.0\n" +
                "example.com/app example.com/b@v1.0.0\n" +
                "example.com/x@v2.0.0+incompatible example.com/a@v1.0.0\n" +
                "example.com/x@v2.0.0+incompatible example.com/c@v0.3.0\n" +
                "example.com/x@v2.0.0+incompatible example.com/c@v0.3.0\n" +
                "not-a-pair\n\n");

            // The \r\n line end is tolerated, the +incompatible suffix is dropped from x's
            // version, and the repeated x-to-c line adds c to x only once. The line without a
            // space and the empty lines are skipped. b is required both by the main module and by
            // c, so it is listed once as direct and also as c's child.
            Assert.Equal(new[] {"example.com/a@v1.0.0 direct [example.com/c]", "example.com/b@v1.0.0 direct []", "example.com/c@v0.3.0  [example.com/b]",
                    "example.com/x@v2.0.0 direct [example.com/a,example.com/c]"},
                JavascriptManagersTests.Dependencies(JToken.FromObject(service.EndDependencyResolutionOldTree())));
        }

        /// <summary>
        /// A module in folder/name requiring sibling modules, each joined by a replace directive.
        /// </summary>
        private static void WriteModule(string folder, string name, params (string Module, string Version)[] requires) =>
            ProgramRun.Write(folder, Path.Combine(name, "go.mod"), $"module example.com/{name}\n\ngo 1.19\n" +
                string.Concat(requires.Select(r => $"\nrequire example.com/{r.Module} {r.Version}\n")) +
                string.Concat(new[] {"a", "b", "c"}.Where(m => m != name).Select(m => $"\nreplace example.com/{m} => ../{m}\n")));
    }
}
