/*
 * Drives Gradle resolution end to end and in its parts. It covers offline scans of a two-module
 * project whose artifacts sit in a file-based Maven repository, and the fallback taken when the
 * root script does not compile. It also covers parsing of the dependencies text tree, module
 * discovery from the settings file, and the fallback's rewrite of build files. WriteProject and
 * WriteArtifact lay out the repository beside the project, and Scan runs the command line with
 * Gradle kept offline. Container builds the dependency injection container from the resolver's
 * registrar, so analyzers and the fallback service can be called directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json.Linq;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.UserManagement;
using Xunit;

namespace ScaResolver.Tests
{
    public class GradleResolutionTests
    {
        /// <summary>
        /// Points every project at the local repository. WriteProject replaces REPOSITORY with that
        /// repository's file URI, so offline runs find every artifact.
        /// </summary>
        private const string Root = "allprojects {\n    repositories {\n        maven { url \"REPOSITORY\" }\n    }\n}\n";
        /// <summary>
        /// The unterminated string literal stops the root script from compiling, so the Gradle run
        /// itself fails.
        /// </summary>
        private const string BrokenRoot = Root + "println 'unclosed\n";

        [Fact]
        public void ATwoModuleProjectResolvesEachModuleTreeFromALocalRepository()
        {
            var folder = ProgramRun.NewFolder();
            WriteProject(folder, Root);

            var all = Scan(folder);
            // This scan ignores module app and keeps only runtimeClasspath, which it also names as
            // a dev scope. So only lib's single dependency comes back, marked dev.
            var libOnly = Scan(folder, "--gradle-ignore-modules", "app", "--gradle-include-scopes", "runtimeClasspath", "--gradle-dev-scopes", "runtimeClasspath");

            Assert.Equal(("build.gradle", "FullResults"), ((string) all["PackageManagerFile"], (string) all["DependencyResolverStatus"]));
            // Each row reads name@version, then direct and dev, then [children]. alpha carries
            // gamma as its child, and gamma is also direct through lib. tester is dev because it
            // comes from testImplementation. The module lib is not a package.
            Assert.Equal(new[] {"org.demo:alpha@1.0 direct [org.demo:gamma]", "org.demo:beta@1.5 direct []", "org.demo:gamma@2.0 direct []", "org.demo:tester@3.0 direct dev []"},
                JavascriptManagersTests.Dependencies(all));
            Assert.Equal(new[] {"org.demo:gamma@2.0 direct dev []"}, JavascriptManagersTests.Dependencies(libOnly));
        }

        [Fact]
        public async Task ABuildFileWithASyntaxErrorFailsInTheProgramAndGoesToTheFallbackWhenPartialResultsAreAllowed()
        {
            var folder = ProgramRun.NewFolder();
            var project = WriteProject(folder, BrokenRoot);
            var repository = Path.Combine(folder, "repository");

            // The command-line scan fails on the broken root. The library call below repeats the
            // scan with partial results allowed, which sends it down the fallback path.
            var failed = Scan(folder);
            var resolver = new SourceResolver(new DefaultContextProvider(), new DefaultPermissionsManager(), LogManager.GetLogger(GetType()));
            var fallback = (await resolver.ScanProjectAsync(project, new ScanArguments
            {
                ShouldResolvePartialResults = true,
                AdditionalScanArguments = new Dictionary<DependencyType, string> {[DependencyType.GRADLE] = $"--offline -Dmaven.repo.local={repository}"}
            })).DependencyResolutionResults.Single();

            Assert.Equal(("FailedToResolve", "Gradle package manager failed - Failed to resolve gradle dependencies"),
                ProgramRun.Status(failed));
            Assert.Equal(DependencyResolverStatus.PartialResults, fallback.DependencyResolverStatus);
            // The fallback gives the same four rows as the successful scan, but with
            // PartialResults status.
            Assert.Equal(new[] {"org.demo:alpha@1.0 direct [org.demo:gamma]", "org.demo:beta@1.5 direct []", "org.demo:gamma@2.0 direct []", "org.demo:tester@3.0 direct dev []"},
                JavascriptManagersTests.Dependencies(JObject.FromObject(fallback)));
            // The user's files are left as written: the root keeps its syntax error, and app's
            // build file keeps its original content.
            Assert.Equal(BrokenRoot.Replace("REPOSITORY", new Uri(repository).ToString()), File.ReadAllText(Path.Combine(project, "build.gradle")));
            Assert.StartsWith("apply plugin: 'java'\n\ndependencies {\n    implementation project(':lib')", File.ReadAllText(Path.Combine(project, "app", "build.gradle")));
        }

        [Fact]
        public void AProjectWithAWrapperThatCannotBeDownloadedEndsInTheStatusOfItsFailure()
        {
            var folder = ProgramRun.NewFolder();
            var project = WriteProject(folder, "");
            // Generating the wrapper needs gradle on the PATH. Standard error is read to the end
            // before waiting, so a full pipe cannot block the child process.
            var wrapper = Process.Start(new ProcessStartInfo("gradle", "-q --offline --no-daemon wrapper") {WorkingDirectory = project, RedirectStandardError = true})!;
            wrapper.StandardError.ReadToEnd();
            wrapper.WaitForExit();
            var properties = Path.Combine(project, "gradle", "wrapper", "gradle-wrapper.properties");

            // The wrapper's own Gradle 4 would need a Java 8 (JAVA_HOME_8) beside Java 17; a
            // distribution that cannot be fetched fails the wrapper check and then the tree.
            var oldGradle = Scan(folder);
            File.WriteAllText(properties, "distributionUrl=file\\:///nonexistent/gradle-7.6-bin.zip\n");
            var missing = Scan(folder);

            Assert.Equal(("PrerequisiteFailed", "Gradle package manager failed - The Java 8 home path specified by the JAVA_HOME_8 environment variable is not valid: "),
                ProgramRun.Status(oldGradle));
            Assert.Equal(("FailedToResolve", "Gradle package manager failed - Failed to resolve gradle dependencies"),
                ProgramRun.Status(missing));
        }

        [Fact]
        public void TreeRowsFollowTheScopeRules()
        {
            // The sections give a project line, a pinned version, a conflict-resolved version (2.0
            // -> 2.1), a dynamic version (1.+ -> 1.5) and an unresolved range. They also give a
            // repeated subtree marked (*), a custom configuration named checks, and a
            // configuration with no dependencies.
            const string output = "\n------\nProject :app\n------\n\n" +
                                  "compileClasspath - Compile classpath for source set 'main'.\n+--- project :lib\n+--- org.demo:alpha:1.0\n" +
                                  "|    \\--- org.demo:gamma:2.0 -> 2.1\n+--- org.demo:beta:1.+ -> 1.5\n\\--- org.demo:range:[1.0,2.0)\n\n" +
                                  "testCompileClasspath - Compile classpath for source set 'test'.\n+--- org.demo:alpha:1.0\n|    \\--- org.demo:gamma:2.1 (*)\n\\--- org.demo:tester:3.0\n\n" +
                                  "checks - Checks.\n\\--- org.demo:lint:0.9\n\n" +
                                  "runtimeOnly - Runtime only.\nNo dependencies\n";

            // With the default scopes, the project line and the range without a resolved version
            // give no row. beta takes 1.5 and gamma 2.1 from the arrows. gamma is not direct
            // because it only appears nested, lint is direct but not dev, and tester is dev. Rows
            // joins the blank flags, so gamma prints with two trailing spaces.
            Assert.Equal(new[] {"org.demo:alpha@1.0 direct org.demo:gamma", "org.demo:beta@1.5 direct ", "org.demo:gamma@2.1  ", "org.demo:lint@0.9 direct ", "org.demo:tester@3.0 direct dev "},
                Rows(GradleTextTreeRow.Parse(output, false)));
            // Passing four lists built from checks and testCompileClasspath drops beta, which
            // appears only in compileClasspath, and marks every remaining row both dev and plugin.
            Assert.Equal(new[] {"org.demo:alpha@1.0 direct dev plugin org.demo:gamma", "org.demo:gamma@2.1  dev plugin ", "org.demo:lint@0.9 direct dev plugin ", "org.demo:tester@3.0 direct dev plugin "},
                Rows(GradleTextTreeRow.Parse(output, false, new[] {"checks"}, new[] {"checks", "testCompileClasspath"}, new[] {"checks"}, new[] {"checks", "testCompileClasspath"})));
            // Naming compileClasspath first, with a dev scope list that matches nothing, marks
            // alpha, gamma and tester dev while lint stays plain, and beta again drops out.
            Assert.Equal(new[] {"org.demo:alpha@1.0 direct dev org.demo:gamma", "org.demo:gamma@2.1  dev ", "org.demo:lint@0.9 direct ", "org.demo:tester@3.0 direct dev "},
                Rows(GradleTextTreeRow.Parse(output, false, new[] {"compileClasspath"}, devDependenciesScopes: new[] {"nothing"})));

            const string failed = "compileClasspath - Compile classpath.\n+--- org.demo:alpha:1.0\n\\--- org.demo:missing:1.0 FAILED\n";
            // A FAILED row makes the result partial only when partial results are allowed; without
            // that, parsing throws. The earlier output has no FAILED row and stays complete.
            Assert.True(GradleTextTreeRow.Parse(failed, true).IsPartialResult);
            Assert.False(GradleTextTreeRow.Parse(output, true).IsPartialResult);
            Assert.Throws<PrivateArtifactoryInaccessibleException>(() => GradleTextTreeRow.Parse(failed, false));
        }

        [Fact]
        public void ModulesComeFromTheSettingsFileThroughTheModuleRules()
        {
            var folder = ProgramRun.NewFolder();
            // The settings use a plain include, a leading colon, an include continued on the next
            // line, a commented include that must be skipped, and a findProject rename that turns
            // libs:core into libs:base.
            File.WriteAllText(Path.Combine(folder, "settings.gradle"),
                "rootProject.name = 'demo'\ninclude 'app', ':shared'\ninclude ':libs:core',\n        ':old'\n// include 'commented'\nfindProject(':libs:core').name = 'base'\n");
            // Only these paths are given to the analyzer. The build files under app and shared
            // belong to the root's modules, so they must end up ignored.
            var files = new[] {"build.gradle", "settings.gradle", Path.Combine("app", "build.gradle"), Path.Combine("shared", "build.gradle.kts")};
            using var container = Container(builder => builder.RegisterType<GradleResolveOptionsAnalyzer>().AsSelf());
            var analyzer = container.Resolve<GradleResolveOptionsAnalyzer>();
            GradleResolveOptions Options(ScanArguments arguments)
            {
                // Every variant must give the same ignored files and a single configuration for
                // the root build.gradle, whose options are returned.
                var configuration = analyzer.GenerateResolveOptions(files, folder, arguments);
                Assert.Equal(new[] {files[2], files[3]}, configuration.IgnoreFiles);
                return (GradleResolveOptions) configuration.FileResolveConfigurations.Single(c => c.Key == "build.gradle").Value.ResolveOptions;
            }

            var all = Options(new ScanArguments());
            // Ignoring old removes it, and ignoring none, which is no module, changes nothing.
            var ignored = Options(new ScanArguments {GradleModulesToIgnore = new[] {"old", "none"}});
            // The include list wins over the ignore list and keeps its own order. So app stays
            // although it is ignored, and the unknown none is dropped.
            var included = Options(new ScanArguments {GradleModulesToIgnore = new[] {"app"}, GradleModulesToInclude = new[] {"old", "app", "none"}});

            Assert.Equal(new[] {"app", "shared", "libs:base", "old"}, all.Modules);
            Assert.Equal(new[] {"app", "shared", "libs:base"}, ignored.Modules);
            Assert.Equal(new[] {"old", "app"}, included.Modules);
        }

        [Fact]
        public void ASiblingProjectWhoseNameStartsWithTheOtherIsItsOwnRoot()
        {
            // app2 shares the prefix app but is not inside app, so each build file is its own root
            // and neither is ignored.
            var files = new[] {Path.Combine("app", "build.gradle"), Path.Combine("app2", "build.gradle")};
            using var container = Container(builder => builder.RegisterType<GradleResolveOptionsAnalyzer>().AsSelf());

            var configuration = container.Resolve<GradleResolveOptionsAnalyzer>().GenerateResolveOptions(files, ProgramRun.NewFolder(), new ScanArguments());

            Assert.Equal(files, configuration.FileResolveConfigurations.Keys.OrderBy(k => k));
            Assert.Empty(configuration.IgnoreFiles);
        }

        [Fact]
        public void TheFallbackFillsTheTemplateOfTheBuildFiles()
        {
            // The expected root after the rewrite has pluginVersion in a buildscript ext block,
            // and its repositories become mavenLocal() and mavenCentral(). apply plugin 'java'
            // appears twice. The test dependency moves first with its brace on the next line, and
            // ${alphaVersion} becomes $alphaVersion. The gamma line with an undefined variable,
            // the commented line and the task are gone.
            const string common = "buildscript {\n    ext {\n        pluginVersion = '1.2'\n    }\n\n    repositories {\n        mavenLocal()\n        mavenCentral()\n    }\n" +
                                  "    dependencies {\n        classpath \"org.demo:plugin:$pluginVersion\"\n    }\n}\n\napply plugin: 'java'\napply plugin: 'java'\n\n" +
                                  "def betaVersion = '1.5'\n\next {\n    alphaVersion = '1.0'\n}\n\nrepositories {\n    mavenLocal()\n    mavenCentral()\n}\n\n" +
                                  "dependencies {\n    testImplementation('org.demo:tester:3.0')\n    {\n        transitive = false\n    }\n" +
                                  "    implementation \"org.demo:alpha:$alphaVersion\"\n    implementation \"org.demo:beta:$betaVersion\"\n}\n";
            // The second root, with a plugins block and an extra comment line, keeps its plugins
            // block instead of apply plugin lines. Both of its repository lists also get google()
            // ahead of the other two.
            const string android = "buildscript {\n    ext {\n\n    }\n\n    repositories {\n        google()\n        mavenLocal()\n        mavenCentral()\n    }\n" +
                                   "    dependencies {\n\n    }\n}\n\nplugins {\n    id 'java'\n}\n\n\n\n\n\next {\n\n}\n\n" +
                                   "repositories {\n    google()\n    mavenLocal()\n    mavenCentral()\n}\n\ndependencies {\n    implementation 'org.demo:gamma:2.0'\n}\n";

            var commonProject = FillTemplate("buildscript {\n    ext.pluginVersion = '1.2'\n    dependencies {\n        classpath \"org.demo:plugin:$pluginVersion\"\n    }\n}\n" +
                                             "apply plugin: 'java'\ndef betaVersion = '1.5'\next {\n    alphaVersion = '1.0'\n}\nrepositories {\n    jcenter()\n}\n" +
                                             "dependencies {\n    implementation \"org.demo:alpha:${alphaVersion}\"\n    implementation \"org.demo:beta:$betaVersion\"\n" +
                                             "    implementation \"org.demo:gamma:$unknownVersion\"\n    // implementation 'org.demo:commented:1.0'\n" +
                                             "    testImplementation('org.demo:tester:3.0') {\n        transitive = false\n    }\n}\ntask hello {\n    println 'hello'\n}\n");
            var androidProject = FillTemplate("plugins {\n    id 'java'\n}\n// also built for android\ndependencies {\n    implementation 'org.demo:gamma:2.0'\n}\n");

            Assert.Equal(common, File.ReadAllText(Path.Combine(commonProject, "build.gradle")));
            // Only the tail of the module's rewritten file is compared: the doubled apply plugin
            // line, an empty ext block, the two repositories and the module's own dependency.
            Assert.EndsWith("apply plugin: 'java'\napply plugin: 'java'\n\n\n\next {\n\n}\n\nrepositories {\n    mavenLocal()\n    mavenCentral()\n}\n\n" +
                            "dependencies {\n    implementation 'org.demo:gamma:2.0'\n}\n", File.ReadAllText(Path.Combine(commonProject, "lib", "build.gradle")));
            Assert.Equal(android, File.ReadAllText(Path.Combine(androidProject, "build.gradle")));
        }

        /// <summary>
        /// Runs the fallback on a project of the given root build file and a module lib.
        /// </summary>
        private static string FillTemplate(string buildFile)
        {
            var folder = ProgramRun.NewFolder();
            ProgramRun.Write(folder, "build.gradle", buildFile);
            // Every project gets the same lib module, which is passed to the fallback below as its
            // only module.
            ProgramRun.Write(folder, Path.Combine("lib", "build.gradle"), "apply plugin: 'java'\ndependencies {\n    implementation 'org.demo:gamma:2.0'\n}\n");
            using var container = Container(_ => { });

            // The build files are rewritten inside this folder, so the folder itself is returned
            // for the caller to read.
            container.Resolve<IGradleFallbackService>().GenerateFallbackProject(folder, new[] {"lib"});

            return folder;
        }

        /// <summary>
        /// Registers the resolver's module before the caller's extra registrations, so a test can
        /// add a type such as the options analyzer. The caller owns and disposes the container.
        /// </summary>
        private static IContainer Container(Action<ContainerBuilder> register)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<DependencyResolverRegistrar>();
            register(builder);
            return builder.Build();
        }

        /// <summary>
        /// Turns parsed rows into dependencies and flattens each into one string, sorted, so the
        /// comparison ignores the order rows were produced in.
        /// </summary>
        private static string[] Rows(DependencyServiceResolutionResult<GradleTextTreeRow> parsed) =>
            TextTreeDependencyResolver<GradleTextTreeRow>.ResolveTreeDependencies(parsed.Dependencies)
                .Select(d => $"{d.Id.Name}@{d.Id.Version} {(d.IsDirect ? "direct" : "")}{(d.IsDevelopment ? " dev" : "")}{(d.IsPluginDependency ? " plugin" : "")} " +
                             string.Join(",", d.Children.Select(c => c.Name)))
                .OrderBy(d => d).ToArray();

        /// <summary>
        /// --offline is always passed to Gradle ahead of any flags, so every artifact must come
        /// from the local repository. One scanned project yields exactly one result.
        /// </summary>
        private static JToken Scan(string folder, params string[] flags) =>
            ProgramRun.Scan(folder, "project", "gradle", new[] {"--gradle-parameters=--offline"}.Concat(flags).ToArray()).Values.Single();

        /// <summary>
        /// Modules app and lib: app depends on lib, on alpha (which depends on gamma) and beta, and
        /// tests with tester; lib depends on gamma. All come from a local Maven repository.
        /// </summary>
        private static string WriteProject(string folder, string rootBuildFile)
        {
            // The repository lies beside the project folder rather than inside it, so its files
            // are outside the scanned project.
            var repository = Path.Combine(folder, "repository");
            WriteArtifact(repository, "alpha", "1.0", "gamma", "2.0");
            WriteArtifact(repository, "beta", "1.5");
            WriteArtifact(repository, "gamma", "2.0");
            WriteArtifact(repository, "tester", "3.0");
            var project = Path.Combine(folder, "project");
            ProgramRun.Write(project, "settings.gradle", "rootProject.name = 'demo'\ninclude 'app', 'lib'\n");
            ProgramRun.Write(project, "build.gradle", rootBuildFile.Replace("REPOSITORY", new Uri(repository).ToString()));
            ProgramRun.Write(project, Path.Combine("lib", "build.gradle"), "apply plugin: 'java'\n\ndependencies {\n    implementation 'org.demo:gamma:2.0'\n}\n");
            ProgramRun.Write(project, Path.Combine("app", "build.gradle"), "apply plugin: 'java'\n\ndependencies {\n    implementation project(':lib')\n    implementation 'org.demo:alpha:1.0'\n" +
                                                                          "    implementation 'org.demo:beta:1.5'\n    testImplementation 'org.demo:tester:3.0'\n}\n");
            return project;
        }

        private static void WriteArtifact(string repository, string artifact, string version, params string[] dependency)
        {
            // Standard Maven layout: group path, then artifact, then version.
            var folder = Path.Combine(repository, "org", "demo", artifact, version);
            // Only the first name and version of dependency are used, which is all alpha needs.
            // With none given, the POM has no dependencies element.
            var dependencies = dependency.Length == 0 ? "" : $"<dependencies><dependency><groupId>org.demo</groupId><artifactId>{dependency[0]}</artifactId><version>{dependency[1]}</version></dependency></dependencies>";
            ProgramRun.Write(folder, $"{artifact}-{version}.pom", $"<project><modelVersion>4.0.0</modelVersion><groupId>org.demo</groupId><artifactId>{artifact}</artifactId><version>{version}</version>{dependencies}</project>");
            // A jar holding just a manifest entry is enough for the artifact file to exist and
            // open as an archive.
            using var jar = ZipFile.Open(Path.Combine(folder, $"{artifact}-{version}.jar"), ZipArchiveMode.Create);
            jar.CreateEntry("META-INF/MANIFEST.MF");
        }
    }
}
