/*
 * Runs the built program offline on pip requirements files, so resolution never needs a network.
 * Each wheel is written by hand into a temporary folder, and that folder is passed through
 * --pip-parameters as a --find-links source with --no-index. Scan puts the requirements text into
 * a project folder and returns the one resolution result. The second test calls RequirementsParser
 * and PipExtraArgumentsProvider directly, without starting the program.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Peldera.SourceResolver;
using Xunit;

namespace ScaResolver.Tests
{
    public class PipResolutionTests
    {
        [Fact]
        public void ARequirementsFileResolvesToThePackageTreeFromTheIndexGiven()
        {
            var wheels = ProgramRun.NewFolder();
            // Alpha declares gamma==1.0 as a dependency, so gamma enters the tree only through
            // alpha and never through the requirements file.
            WriteWheel(wheels, "alpha", "gamma==1.0");
            WriteWheel(wheels, "beta");
            WriteWheel(wheels, "gamma");
            var index = $"--pip-parameters=--no-index --find-links {wheels}";

            var resolved = Scan("alpha==1.0\nbeta==1.0\n", index);
            var missing = Scan("alpha==1.0\nno-such-package==2.0\n", index);
            var pythonTwo = Scan("alpha==1.0\n", index, "--python-version", "V2");

            // Gamma is reached only through alpha's Requires-Dist, so it lacks the direct mark and
            // appears as alpha's child.
            Assert.Equal(new[] {"alpha@1.0 direct [gamma]", "beta@1.0 direct []", "gamma@1.0  []"}, JavascriptManagersTests.Dependencies(resolved));
            // One package missing from the folder fails the whole install, even though alpha is
            // present.
            Assert.Equal(("FailedToResolve", "Pip package manager failed - Failed to install pip dependencies"), ProgramRun.Status(missing));
            // Asking for Python 2 yields PipNotAvailable rather than a resolution attempt.
            Assert.Equal("PipNotAvailable", (string) pythonTwo["DependencyResolverStatus"]);
        }

        [Fact]
        public void RequirementLinesGiveThePinnedNamesAndTheIndexOptions()
        {
            var requirements = Path.Combine(ProgramRun.NewFolder(), "requirements.txt");
            File.WriteAllText(requirements, "alpha==1.0\nbeta == 2.0\n");
            var arguments = new PipExtraArgumentsProvider();

            // The later -i replaces the earlier --index-url, so only the second URL is kept. The
            // --find-links=/wheels form is split into an option and a quoted value.
            foreach (var line in new[] {"--index-url https://first/simple", "-i https://second/simple", "--extra-index-url https://extra/simple", "--find-links=/wheels"})
            {
                arguments.UpdateArguments(line);
            }

            // Spaces around == are allowed in the file; the Trim keeps the assertion independent
            // of any whitespace left on a name.
            Assert.Equal(new[] {"alpha", "beta"}, RequirementsParser.GetPackageNames(requirements).Select(n => n.Trim()));
            Assert.Equal("--index-url 'https://second/simple' --extra-index-url 'https://extra/simple' --find-links '/wheels'", arguments.GetArguments());
        }

        private static JToken Scan(string requirements, params string[] flags)
        {
            var folder = ProgramRun.NewFolder();
            ProgramRun.Write(folder, Path.Combine("project", "requirements.txt"), requirements);

            // Single fails the test unless exactly one manifest was reported.
            return ProgramRun.Scan(folder, "project", "pip", flags).Values.Single();
        }

        /// <summary>
        /// A pure-Python wheel of an empty package, made by hand since no index is reachable.
        /// </summary>
        private static void WriteWheel(string folder, string name, params string[] requires)
        {
            // The file name follows the wheel pattern name-version-tag, so pip offers it as
            // version 1.0 for any Python 3.
            using var wheel = ZipFile.Open(Path.Combine(folder, $"{name}-1.0-py3-none-any.whl"), ZipArchiveMode.Create);
            void Add(string path, string content)
            {
                using var writer = new StreamWriter(wheel.CreateEntry(path).Open());
                writer.Write(content);
            }

            Add($"{name}/__init__.py", "");
            // Each requires entry becomes a Requires-Dist line, which is where pip reads the
            // dependencies from.
            Add($"{name}-1.0.dist-info/METADATA", $"Metadata-Version: 2.1\nName: {name}\nVersion: 1.0\n" + string.Concat(requires.Select(r => $"Requires-Dist: {r}\n")));
            Add($"{name}-1.0.dist-info/WHEEL", "Wheel-Version: 1.0\nGenerator: tests\nRoot-Is-Purelib: true\nTag: py3-none-any\n");
            Add($"{name}-1.0.dist-info/RECORD", "");
        }
    }
}
