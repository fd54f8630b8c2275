/*
 * Tests Docker resolution in two ways: one end-to-end run of the program in offline mode, and
 * direct calls into the image, package and distribution parsers. The end-to-end test points the
 * run at a local DockerRegistry through DOCKER_REGISTRY_URL, then reads result.json and flattens
 * each image into a string with Image. The parser tests feed tar files built by Layer to
 * DpkgResolver and OsReleaseParser.
 */
using System;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor.Strategies;
using Peldera.SourceResolver.DependencyManagerServices.Docker.ImageExtractor;
using Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer.Strategies;
using Xunit;

namespace ScaResolver.Tests
{
    public class DockerResolutionTests
    {
        [Fact]
        public void ADockerfileResolvesEachImageWithItsDistributionAndPackages()
        {
            using var registry = new DockerRegistry();
            var folder = ProgramRun.NewFolder();
            var project = Path.Combine(folder, "project");
            Directory.CreateDirectory(Path.Combine(project, "missing"));
            // This has three stages, but the last FROM names the build stage, so only debian and
            // alpine are expected as images for this file.
            File.WriteAllText(Path.Combine(project, "Dockerfile"),
                "FROM debian:12 AS build\nRUN apt-get install -y curl\n\nFROM alpine:3.19\nCOPY --from=build /usr/bin/curl /usr/bin/curl\n\nFROM build\n");
            // The registry serves nothing for this image, so the run must still report it, with an
            // empty distribution and no packages.
            File.WriteAllText(Path.Combine(project, "missing", "Dockerfile"), "FROM example/nothing:1.0\n");

            // The variable belongs to the whole process, so it is cleared straight after the run
            // to keep it away from other tests.
            Environment.SetEnvironmentVariable("DOCKER_REGISTRY_URL", registry.Url);
            var (exitCode, output) = ProgramRun.Run(folder, "offline", "-s", "project", "-n", "docker", "-r", "result.json");
            Environment.SetEnvironmentVariable("DOCKER_REGISTRY_URL", null);

            // The run still exits with 0 even though the nested image could not be fetched.
            Assert.Equal(0, exitCode);
            // Results are keyed by DockerFilePath, which is relative to the scanned project, as
            // the nested key shows.
            var results = JObject.Parse(File.ReadAllText(Path.Combine(folder, "result.json")))["ContainerResolutionResults"]!
                .ToDictionary(r => (string) r["DockerFilePath"], r => r["Images"]!.Select(Image).ToArray());
            Assert.Equal(new[]
            {
                "debian:12 as build on debian:12 [base-files@12.4+deb12u5, libc6@2.36-9+deb12u4, curl@7.88.1-10+deb12u5]",
                "alpine:3.19 as  on alpine:3.19.1 [musl@1.2.4_git20230717-r4, busybox@1.36.1-r15]"
            }, results["Dockerfile"]);
            Assert.Equal(new[] {"example/nothing:1.0 as  on  []"}, results[Path.Combine("missing", "Dockerfile")]);
            Assert.Contains("Could not retrieve manifest for imageName: example/nothing with tag 1.0", output);
            // The scanned project must end the run holding only the folder the test created.
            Assert.Equal(new[] {"missing"}, Directory.GetDirectories(project).Select(Path.GetFileName));
        }

        [Fact]
        public void FromLinesGiveTheExternalImageOfEachStage()
        {
            // The input mixes a lowercase from, a commented FROM, references to earlier stages, a
            // --platform flag and a registry host with a port.
            var images = new ImageExtractor().GetImageNames(
                "FROM debian:12 AS build\nRUN make\nfrom build as test\n# FROM commented:1\nFROM alpine\nFROM build\n" +
                "FROM --platform=linux/amd64 node:20 AS web\nFROM web\nFROM localhost:5000/team/app:1.2\n");

            // Traced: "from build as test" and both plain stage references give nothing, alpine
            // gets tag latest and an empty alias, and the port's colon is not read as the tag.
            Assert.Equal(new[] {"debian:12 build", "alpine:latest ", "node:20 web", "localhost:5000/team/app:1.2 "}, images.Select(i => $"{i.ImageName}:{i.Tag} {i.Alias}"));
        }

        [Fact]
        public void ALayerWithoutAPackageDatabaseOrAReleaseFileGivesNoPackagesAndNoDistribution()
        {
            var logger = LogManager.GetLogger(typeof(DockerResolutionTests));
            var layer = Layer(("etc/hostname", "x\n"));

            Assert.Empty(new DpkgResolver(new FileSystem(logger), logger).ResolvePackages(layer));
            // A missing os-release file is reported by throwing, not by returning a null
            // distribution.
            Assert.Throws<FileNotFoundException>(() => new OsReleaseParser(new FileSystem(logger), logger).ParseDistribution(layer));
        }

        [Fact]
        public void AnEntryWithoutAVersionAndAQuotedIdAreReadAsWritten()
        {
            var logger = LogManager.GetLogger(typeof(DockerResolutionTests));
            // The first dpkg entry has no Version line and is not installed.
            var layer = Layer(("var/lib/dpkg/status", "Package: gone\nStatus: purge ok not-installed\n\nPackage: libc6\nStatus: install ok installed\nVersion: 2.36-9\n"),
                ("etc/os-release", "NAME=\"Red Hat Enterprise Linux\"\nVERSION_ID=\"9.3\"\nID=\"rhel\"\n"));

            // It is still listed, with an empty version.
            Assert.Equal(new[] {"gone@", "libc6@2.36-9"}, new DpkgResolver(new FileSystem(logger), logger).ResolvePackages(layer).Select(p => $"{p.Package}@{p.Version}"));
            // Quotes are stripped and the distribution prints as ID:VERSION_ID.
            Assert.Equal("rhel:9.3", new OsReleaseParser(new FileSystem(logger), logger).ParseDistribution(layer).ToString());
        }

        /// <summary>
        /// JSON values that are absent or null render as empty text, which gives the double space
        /// in "as  on".
        /// </summary>
        private static string Image(JToken image) =>
            $"{image["ImageName"]}:{image["Tag"]} as {image["Alias"]} on {image["Distribution"]} " +
            $"[{string.Join(", ", image["Packages"]!.Select(p => $"{p["Package"]}@{p["Version"]}"))}]";

        /// <summary>
        /// An extracted image layer: a tar of the given files.
        /// </summary>
        private static string Layer(params (string Path, string Content)[] files)
        {
            var path = Path.Combine(ProgramRun.NewFolder(), "layer.tar");
            // The writer is disposed when the method exits, so the tar is complete before the
            // caller reads it.
            using var writer = new TarWriter(File.Create(path), TarEntryFormat.Ustar);
            foreach (var (name, content) in files)
            {
                // Entry names carry no leading slash, the same form the resolvers look up, such as
                // var/lib/dpkg/status.
                var entry = new UstarTarEntry(TarEntryType.RegularFile, name) {DataStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content))};
                writer.WriteEntry(entry);
            }

            return path;
        }
    }
}
