/*
 * Checks what a scan records about plain files: which files are analysed, their fingerprints, how
 * archives are unpacked and how exclusion patterns filter paths. The first test goes through the
 * command line and reads the JSON report. The others call SourceResolver in-process through
 * AnalyzedFiles and compare the relative paths it returns. WriteZip builds the archives used as
 * input.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.UserManagement;
using Xunit;

namespace ScaResolver.Tests
{
    public class OfflineScanTests
    {
        [Fact]
        public void OfflineScanWritesEveryAnalysedFileWithItsFingerprints()
        {
            var folder = ProgramRun.NewFolder();
            var project = Directory.CreateDirectory(Path.Combine(folder, "project")).FullName;
            File.WriteAllText(Path.Combine(project, "readme.txt"), "hello");
            File.WriteAllText(Path.Combine(project, "app.js"), "function f() {\n  // note\n  return 1;\n}\n");
            // The -e *.log argument below keeps this file out of the report.
            File.WriteAllText(Path.Combine(project, "debug.log"), "excluded");
            WriteZip(Path.Combine(project, "bundle.zip"), ("inner.txt", "zipped"));

            // The report path is taken relative to the folder the program runs in, which is why
            // the report is read from folder/out.
            var (exitCode, output) = ProgramRun.Run(folder, "offline", "-s", "project", "-n", "demo", "-r", "out/result.json", "-e", "*.log");

            Assert.Equal(0, exitCode);
            Assert.Contains($"Resolved packages information was saved in the {Path.Combine(folder, "out", "result.json")} file.", output);
            var files = JObject.Parse(File.ReadAllText(Path.Combine(folder, "out", "result.json")))["AnalyzedFiles"]!
                .ToDictionary(file => (string) file["RelativePath"], file => file["Fingerprints"]!.ToDictionary(f => (string) f["Type"], f => (string) f["Value"]));
            // Files inside bundle.zip are listed under a folder named after the archive without
            // its extension. Ordinal ordering keeps the comparison independent of culture.
            Assert.Equal(new[] {"app.js", "bundle.zip", Path.Combine("bundle", "inner.txt"), "readme.txt"}, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("aaf4c61ddcc5e8a2dabede0f3b482cd9aea9434d", files["readme.txt"]["Sha1"]);
            // The script file gets a second, JavaScript-specific fingerprint beside the plain
            // Sha1.
            Assert.Equal(new[] {"JavascriptSha1", "Sha1"}, files["app.js"].Keys.OrderBy(k => k));
            // The folder the archive was extracted into is gone from the project after the scan.
            Assert.False(Directory.Exists(Path.Combine(project, "bundle")));
            // The -n name also names the log folder under the test binaries' directory.
            Assert.True(Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "logs", "demo")).Any());
        }

        [Fact]
        public async Task ArchivesAreExtractedDownToTheExtractDepth()
        {
            var project = ProgramRun.NewFolder();
            // The nested archive is built outside the project and then placed both inside
            // outer.war and at the project root, so the same content sits one level deep and two
            // levels deep.
            var nested = Path.Combine(ProgramRun.NewFolder(), "nested.zip");
            WriteZip(nested, ("deep.txt", "deep"));
            WriteZip(Path.Combine(project, "outer.war"), ("top.txt", "top"));
            // Update mode adds nested.zip to the archive WriteZip created. The using block closes
            // it before the copy and the scans.
            using (var outer = ZipFile.Open(Path.Combine(project, "outer.war"), ZipArchiveMode.Update))
            {
                outer.CreateEntryFromFile(nested, "nested.zip");
            }
            File.Copy(nested, Path.Combine(project, "nested.zip"));

            // With only war extracted at depth one, top.txt appears but no zip is opened, not even
            // the one at the root.
            var depthOne = await AnalyzedFiles(project, new ScanArguments {ExtractArchives = new[] {"war"}, ExtractDepth = 1});
            var depthTwo = await AnalyzedFiles(project, new ScanArguments {ExtractArchives = new[] {"war", "zip"}, ExtractDepth = 2});
            // At depth one the zip inside the war is a level too deep, even though zip is an
            // extracted type.
            var depthOneOfBoth = await AnalyzedFiles(project, new ScanArguments {ExtractArchives = new[] {"war", "zip"}, ExtractDepth = 1});

            Assert.Contains(Path.Combine("outer", "top.txt"), depthOne);
            Assert.DoesNotContain(Path.Combine("outer", "nested", "deep.txt"), depthOne);
            Assert.DoesNotContain(Path.Combine("nested", "deep.txt"), depthOne);
            Assert.Contains(Path.Combine("outer", "nested", "deep.txt"), depthTwo);
            Assert.Contains(Path.Combine("nested", "deep.txt"), depthTwo);
            Assert.DoesNotContain(Path.Combine("outer", "nested", "deep.txt"), depthOneOfBoth);
            // Extraction leaves nothing behind in the project, so only the two archives remain.
            Assert.Equal(new[] {"nested.zip", "outer.war"}, Directory.GetFileSystemEntries(project).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public async Task ExclusionPatternsMatchThePathOrTheFileNameIgnoringCase()
        {
            var project = ProgramRun.NewFolder();
            foreach (var file in new[] {"keep.txt", "Notes.LOG", Path.Combine("build", "out.bin"), Path.Combine("src", "build.txt")})
            {
                ProgramRun.Write(project, file, file);
            }

            var analyzed = await AnalyzedFiles(project, new ScanArguments {ExcludePatterns = new ScanFilePattern("*.log, */build/*")});

            Assert.Equal(new[] {"keep.txt", Path.Combine("src", "build.txt")}, analyzed.OrderBy(f => f));
        }

        private static async Task<string[]> AnalyzedFiles(string project, ScanArguments scanArguments)
        {
            var resolver = new SourceResolver(new DefaultContextProvider(), new DefaultPermissionsManager(), LogManager.GetLogger(typeof(OfflineScanTests)));
            var result = await resolver.ScanProjectAsync(project, scanArguments);
            return result.AnalyzedFiles.Select(f => f.RelativePath).ToArray();
        }

        private static void WriteZip(string path, params (string Name, string Content)[] entries)
        {
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (name, content) in entries)
            {
                // In create mode a zip archive allows only one open entry at a time, so each
                // writer is disposed before the next entry is created.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
    }
}
