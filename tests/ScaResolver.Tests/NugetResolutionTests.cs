/*
 * Covers NuGet resolution through the command line and through its parts. It scans SDK-style
 * projects and a packages.config, maps target framework names to standard values, and checks which
 * nuget.config applies to each manifest. Scan writes the given files under a project folder and
 * returns that folder with results keyed by manifest path. Packages maps each name@version in one
 * result to its direct flag, sorted frameworks and child names.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Peldera.SourceResolver;
using Xunit;

namespace ScaResolver.Tests
{
    public class NugetResolutionTests
    {
        [Fact]
        public void AnSdkProjectResolvesToItsPackagesPerTargetFramework()
        {
            var (project, results) = Scan(
                (Path.Combine("app", "app.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFrameworks>netstandard2.0;net6.0</TargetFrameworks></PropertyGroup><ItemGroup>" +
                    "<PackageReference Include=\"Serilog.Sinks.Console\" Version=\"6.0.0\" /><ProjectReference Include=\"../lib/lib.csproj\" /></ItemGroup></Project>"),
                (Path.Combine("lib", "lib.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFrameworks>netstandard2.0;net6.0</TargetFrameworks></PropertyGroup><ItemGroup>" +
                    "<PackageReference Include=\"Newtonsoft.Json\" Version=\"13.0.3\" /></ItemGroup></Project>"),
                (Path.Combine("bad", "bad.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net6.0</TargetFramework></PropertyGroup><ItemGroup>" +
                    "<PackageReference Include=\"No.Such.Package.For.ScaResolver.Tests\" Version=\"1.0.0\" /></ItemGroup></Project>"));

            var app = Packages(results[Path.Combine("app", "app.csproj")]);
            // The package app references is direct in both frameworks and lists its own dependency
            // as a child.
            Assert.Equal(("direct", "Net60,NetStandard20", "Serilog"), app["Serilog.Sinks.Console@6.0.0"]);
            // The package reached through lib's project reference shows up under app as
            // transitive, in both frameworks and with no children.
            Assert.Equal(("", "Net60,NetStandard20", ""), app["Newtonsoft.Json@13.0.3"]);
            // The referenced project lib never appears as a package.
            Assert.DoesNotContain(app.Keys, key => key.StartsWith("lib@"));
            var bad = results[Path.Combine("bad", "bad.csproj")];
            // A package that exists in no feed fails only its own manifest, while the other two
            // still resolve.
            Assert.Equal(("FailedToResolve", "Nuget package manager failed - Failed to restore NuGet dependencies"), ProgramRun.Status(bad));
            // The scan leaves a lock file beside each project that resolved.
            Assert.True(File.Exists(Path.Combine(project, "app", "packages.lock.json")));
            Assert.True(File.Exists(Path.Combine(project, "lib", "packages.lock.json")));
        }

        [Fact]
        public void APackagesConfigListsItsPackagesAsDirect()
        {
            var (_, results) = Scan(("packages.config", "<?xml version=\"1.0\" encoding=\"utf-8\"?><packages><package id=\"Newtonsoft.Json\" version=\"12.0.1\" targetFramework=\"net472\" /></packages>"));

            // The package is direct with no children, and its framework comes from the
            // targetFramework attribute.
            Assert.Equal(("direct", "Net472", ""), Packages(results["packages.config"])["Newtonsoft.Json@12.0.1"]);
        }

        [Fact]
        public void TargetFrameworksOfBothFormsAreStandardised()
        {
            // GetStandard takes the long framework form and GetLegacyStandard the short one. A
            // framework outside the known set maps to Unknown in both.
            Assert.Equal(new[] {"NetCoreApp31", "Net472", "NetStandard20", "Net60", "Unknown"},
                new[] {".NETCoreApp,Version=v3.1", ".NETFramework,Version=v4.7.2", ".NETStandard,Version=v2.0", ".NETCoreApp,Version=v6.0", "Xamarin.iOS,Version=v1.0"}
                    .Select(NugetTargetFrameworkStandardizer.GetStandard));
            Assert.Equal(new[] {"NetCoreApp31", "Net472", "NetStandard20", "Net60", "Unknown"},
                new[] {"netcoreapp3.1", "net472", "netstandard2.0", "net6.0", "uap10.0"}.Select(NugetTargetFrameworkStandardizer.GetLegacyStandard));
            // The short form given to GetStandard throws rather than mapping to Unknown.
            Assert.ThrowsAny<Exception>(() => NugetTargetFrameworkStandardizer.GetStandard("net6.0"));
        }

        [Fact]
        public void ANestedNugetConfigWinsOverTheRootOneOnlyInsideItsFolder()
        {
            var folder = ProgramRun.NewFolder();
            // None of these files are written to disk, because the analyzer works from the listed
            // paths alone.
            var configuration = new NugetResolveOptionsAnalyzer(new ConfigurationFileProvider()).GenerateResolveOptions(
                new[] {"nuget.config", Path.Combine("app", "nuget.config"), Path.Combine("app", "app.csproj"), Path.Combine("app2", "app2.csproj")}, folder, new ScanArguments());
            string Config(string manifest) => ((NugetResolveOptions) configuration.FileResolveConfigurations[manifest].ResolveOptions).NugetConfigFullPath.Value;

            // app2 starts with app but lies outside that folder, so it falls back to the root
            // nuget.config.
            Assert.Equal(Path.Combine(folder, "app", "nuget.config"), Config(Path.Combine("app", "app.csproj")));
            Assert.Equal(Path.Combine(folder, "nuget.config"), Config(Path.Combine("app2", "app2.csproj")));
        }

        private static (string Project, System.Collections.Generic.Dictionary<string, JToken> Results) Scan(params (string Path, string Content)[] files)
        {
            var folder = ProgramRun.NewFolder();
            foreach (var (path, content) in files)
            {
                ProgramRun.Write(Path.Combine(folder, "project"), path, content);
            }

            return (Path.Combine(folder, "project"), ProgramRun.Scan(folder, "project", "nuget"));
        }

        private static System.Collections.Generic.Dictionary<string, (string, string, string)> Packages(JToken result) =>
            result["Dependencies"]!.ToDictionary(d => $"{d["Id"]!["Name"]}@{d["Id"]!["Version"]}",
                d => ((bool) d["IsDirect"] ? "direct" : "", string.Join(",", d["TargetFrameworks"]!.Select(f => (string) f).OrderBy(f => f)),
                    string.Join(",", d["Children"]!.Select(c => (string) c["Name"]))));
    }
}
