/*
 * Covers Maven resolution. The first test builds a file-based repository of small artifacts, each
 * a pom plus a near-empty jar, and writes a multi-module project whose poms use it. A settings.xml
 * in the project's configuration folder keeps every download off the network. The test then scans
 * and checks each pom's tree. The second test sends two payloads through
 * MavenResolutionResultsConvertor between pass-through connectors and checks the partial and the
 * failed result that come out.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.DependencyManagerServices.Maven;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Services;
using Xunit;

namespace ScaResolver.Tests
{
    public class MavenResolutionTests
    {
        [Fact]
        public void PomsResolveThroughMavenFromALocalRepository()
        {
            var folder = ProgramRun.NewFolder();
            var repository = Path.Combine(folder, "repository");
            // liba depends on libc, so libc should appear as a transitive child of liba.
            WriteArtifact(repository, "liba", "libc");
            WriteArtifact(repository, "libb");
            WriteArtifact(repository, "libc");
            WriteArtifact(repository, "testlib");
            var project = Path.Combine(folder, "project");
            ProgramRun.Write(project, Path.Combine(".dormevia.configurations", "settings.xml"),
                "<settings xmlns=\"http://maven.apache.org/SETTINGS/1.0.0\"><localRepository>" + Path.Combine(folder, "m2") + "</localRepository>" +
                "<mirrors><mirror><id>system</id><mirrorOf>central</mirrorOf><url>file:///usr/share/maven-repo</url></mirror></mirrors>" +
                "<profiles><profile><id>system</id><pluginRepositories><pluginRepository><id>system</id><url>file:///usr/share/maven-repo</url>" +
                "</pluginRepository></pluginRepositories></profile></profiles><activeProfiles><activeProfile>system</activeProfile></activeProfiles></settings>");
            // The root pom aggregates modules a and b. Its testlib dependency has test scope,
            // which the expected tree marks as dev.
            ProgramRun.Write(project, "pom.xml", Pom("app", repository, "<modules><module>a</module><module>b</module></modules>", ("liba", "1.0", "compile"), ("testlib", "1.0", "test")));
            ProgramRun.Write(project, Path.Combine("a", "pom.xml"), Pom("a", repository, "", ("libb", "1.0", "compile")));
            // The repository holds only libb 1.0, outside the range [2.0,3.0), so module b is
            // expected to fail while a and the root still resolve.
            ProgramRun.Write(project, Path.Combine("b", "pom.xml"), Pom("b", repository, "", ("libb", "[2.0,3.0)", "compile")));

            var results = ProgramRun.Scan(folder, "project", "maven");

            // The root's tree lists only its own dependencies; libb, used by the modules, is
            // reported under their poms.
            Assert.Equal(new[] {"com.example:liba@1.0 direct [com.example:libc]", "com.example:libc@1.0  []", "com.example:testlib@1.0 direct dev []"},
                JavascriptManagersTests.Dependencies(results["pom.xml"]));
            Assert.Equal(new[] {"com.example:libb@1.0 direct []"}, JavascriptManagersTests.Dependencies(results[Path.Combine("a", "pom.xml")]));
            var failed = results[Path.Combine("b", "pom.xml")];
            Assert.Equal(("FailedToResolve", "Maven package manager failed - Failed to resolve"), ProgramRun.Status(failed));
        }

        [Fact]
        public async Task TheConvertorTurnsMavenOutcomesIntoResolutionResults()
        {
            // A result marked IsPartialResult with one dependency should come through with the
            // PartialResults status and that dependency kept.
            var partial = await Convert(factory => factory.Create(Context(), new MavenDependencyServiceResolutionResult
            {
                Dependencies = new[] {ResolvedDependencyCreatorV1.CreateMaven("g", "a", "1", true, false)}, IsPartialResult = true, ManifestFileRelativePath = "pom.xml"
            }));
            // An OptionalValue carrying an exception instead of a value. The result's message is
            // expected to be the convertor's name, then "failed - ", then the exception text.
            var crashed = await Convert(factory => factory.CreateFromOptional(Context(), new OptionalValue<MavenDependencyServiceResolutionResult>(null,
                new InvalidOperationException("broken"), false)));

            Assert.Equal(("pom.xml", DependencyResolverStatus.PartialResults, 1), (partial.PackageManagerFile, partial.DependencyResolverStatus, ((DependencyResolutionResultV1) partial).Dependencies.Count));
            Assert.Equal("MavenResolutionResultsConvertor failed - broken", crashed.Message);
        }

        private static IProjectContext Context()
        {
            // The context registers module/pom.xml under the Maven manifest key. The partial
            // payload names pom.xml itself, which the result keeps as PackageManagerFile.
            var context = new ProjectContext(ProgramRun.NewFolder(), new ScanArguments());
            context.AddManifestFile("module/pom.xml", MavenResolution.ManifestFileContextKey);
            return context;
        }

        private static async Task<DependencyResolutionResult> Convert(
            Func<ScanContextualPayloadFactory, IContextualPayload<MavenDependencyServiceResolutionResult, IProjectContext>> payload)
        {
            var logger = LogManager.GetLogger(typeof(MavenResolutionTests));
            // The output connector has no steps. Its subscriber captures the converted result, so
            // result stays null unless the convertor sends something on.
            var output = new PassThroughConnector<ResolutionResults, IProjectContext>(Array.Empty<IPipelineStep<ResolutionResults, IProjectContext>>());
            DependencyResolutionResult result = null;
            using var subscription = output.Subscribe(converted =>
            {
                converted.HandleValue((value, _) => result = value.DependencyResolutionResult);
                return Task.CompletedTask;
            });
            var input = new PassThroughConnector<MavenDependencyServiceResolutionResult, IProjectContext>(
                new[] {new MavenResolutionResultsConvertor<IProjectContext>(output, logger, new ScanArguments())});

            // result is read as soon as SendAsync completes, so the test relies on the conversion
            // having reached the subscriber by then.
            await input.SendAsync(payload(new ScanContextualPayloadFactory(logger)));

            return result;
        }

        /// <summary>
        /// Builds a pom in group com.example at version 1.0. A non-empty modules string also sets
        /// packaging to pom, and every pom lists the file repository by its file URI.
        /// </summary>
        private static string Pom(string artifact, string repository, string modules, params (string Artifact, string Version, string Scope)[] dependencies) =>
            "<project xmlns=\"http://maven.apache.org/POM/4.0.0\"><modelVersion>4.0.0</modelVersion><groupId>com.example</groupId>" +
            $"<artifactId>{artifact}</artifactId><version>1.0</version>{(modules == "" ? "" : "<packaging>pom</packaging>" + modules)}" +
            $"<repositories><repository><id>files</id><url>{new Uri(repository)}</url></repository></repositories><dependencies>" +
            string.Concat(dependencies.Select(d => $"<dependency><groupId>com.example</groupId><artifactId>{d.Artifact}</artifactId><version>{d.Version}</version><scope>{d.Scope}</scope></dependency>")) +
            "</dependencies></project>";

        private static void WriteArtifact(string repository, string artifact, params string[] dependencies)
        {
            // The folder group/artifact/version holding artifact-version.pom and .jar follows the
            // Maven repository layout, so the file URL repository can serve it. The jar holds only
            // a manifest entry.
            var folder = Path.Combine(repository, "com", "example", artifact, "1.0");
            ProgramRun.Write(folder, $"{artifact}-1.0.pom", Pom(artifact, repository, "", dependencies.Select(d => (d, "1.0", "compile")).ToArray()));
            using var jar = ZipFile.Open(Path.Combine(folder, $"{artifact}-1.0.jar"), ZipArchiveMode.Create);
            jar.CreateEntry("META-INF/MANIFEST.MF");
        }
    }
}
