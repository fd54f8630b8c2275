/*
 * Groups Gradle build files into root projects and builds resolve options for each root. The loop
 * repeatedly takes the shortest remaining build file path as a root. It marks every build file in
 * or below the root's directory as ignored and removes them from the work list. For each root, it
 * checks for a Gradle wrapper and reads the settings files beside the root's build file through
 * the injected preprocessor. It then parses their include statements, which may span lines, into
 * module names, swapping in aliases from findProject lines. The scan arguments' include or ignore
 * lists then filter the module list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autofac.Features.Indexed;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Microsoft.Extensions.Logging;
using MoreLinq;

namespace Peldera.SourceResolver
{
    public sealed class GradleResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private const string GradleBuildFile = "build.gradle";
        private const string GradleBuildKtsFile = "build.gradle.kts";
        private const string SettingsGradleFile = "settings.gradle";
        private const string SettingsGradleKtsFile = "settings.gradle.kts";
        /// <summary>
        /// The greedy capture runs from the first to the last single quote on a line. So include
        /// ':a', ':b' gives one match covering both names, which is later split on commas.
        /// </summary>
        private const string RegexModuleExtractor = @"(\'(.*)\')";
        private const string RegexModuleExtractorQuotes = "(\\\"(.*)\\\")";
        /// <summary>
        /// Group 1 takes every path segment before the last one, and group 2 takes the alias. For
        /// findProject(':p:c').name = 'x' the groups are "p" and "x". For findProject(':c').name =
        /// 'x' the leading colon is given back to satisfy the required colon, so group 1 is empty.
        /// </summary>
        private const string RegexModuleAliasExtractor = @"findProject\(':*(.*):.*'\).name\s*=\s*'(.*)'";
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();
        private readonly IPreProcessor _commentsPreProcessor;

        private readonly Regex _regexModuleExtractor;
        private readonly Regex _regexModuleExtractorQuotes;

        public GradleResolveOptionsAnalyzer(IIndex<string, IPreProcessor> preProcessors)
        {
            _commentsPreProcessor = preProcessors["CommentsPreProcessor"];
            // Both patterns are compiled once here and reused for every settings line of every
            // root.
            _regexModuleExtractor = new Regex(RegexModuleExtractor, RegexOptions.Compiled);
            _regexModuleExtractorQuotes = new Regex(RegexModuleExtractorQuotes, RegexOptions.Compiled);
        }

        /// <summary>
        /// Returns one configuration entry per root build file, keyed by its relative path. Every
        /// nested build file is listed in IgnoreFiles. An input with no build.gradle or
        /// build.gradle.kts names yields an empty configuration.
        /// </summary>
        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory, ScanArguments scanArguments)
        {
            var resolvingConfigurationSet = new DependencyResolutionConfiguration();

            //Get all the file that are relevant to us, then extract all and remove from the list
            var gradleFiles = relativeFilePaths
                .Where(e => Path.GetFileName(e).ToLower().Equals(GradleBuildFile) || Path.GetFileName(e).ToLower().Equals(GradleBuildKtsFile))
                .ToList();

            //Sort so the outer files will be first
            while (gradleFiles.Any())
            {
                // A nested build file's path is longer than its parent's, so the shortest path is
                // always an outermost file. For example, "build.gradle" (12 chars) is taken before
                // "app/build.gradle".
                var mainBuildGradle = gradleFiles.OrderBy(e => e.Length).First();
                Logger.Debug($"Found main gradle: {mainBuildGradle}");
                // The match needs a whole directory prefix, so a sibling directory that shares a
                // name prefix (for example "app" and "app2") is not treated as a sub project. A root
                // at the top level has an empty directory, so every other build file counts as its
                // sub project.
                var subProjects = gradleFiles.Where(e => e != mainBuildGradle).Where(e => PathUtil.IsSameOrSubDirectory(Path.GetDirectoryName(e) ?? string.Empty, Path.GetDirectoryName(mainBuildGradle) ?? string.Empty)).ToList();
                if (subProjects.Any())
                {
                    Logger.Debug($"Found sub projects: {string.Join(", ", subProjects)}");
                }

                // Nested files are recorded as ignored here, and because the loop below removes
                // them from the work list, they never become roots themselves.
                resolvingConfigurationSet.IgnoreFiles.AddRange(subProjects);
                // The full path list is passed, not just the build files, because the settings
                // files are looked up in it.
                var resolvingConfiguration = GetGradleResolveConfigurationForSingleFile(mainBuildGradle, relativeFilePaths, baseDirectory, scanArguments);
                // An existing entry for this key keeps its object and only gets its ResolveOptions
                // replaced.
                if (!resolvingConfigurationSet.FileResolveConfigurations.ContainsKey(mainBuildGradle))
                {
                    resolvingConfigurationSet.FileResolveConfigurations.Add(mainBuildGradle, new ResolvingConfiguration
                    {
                        ResolveOptions = resolvingConfiguration
                    });
                }
                else
                {
                    resolvingConfigurationSet.FileResolveConfigurations[mainBuildGradle].ResolveOptions = resolvingConfiguration;
                }

                // The root itself is always removed, so the list shrinks on every pass and the
                // loop ends.
                gradleFiles.Remove(mainBuildGradle);
                foreach (var subProject in subProjects)
                {
                    gradleFiles.Remove(subProject);
                }
            }

            return resolvingConfigurationSet;
        }

        /// <summary>
        /// Builds one root's options: whether a wrapper exists in its absolute directory, plus the
        /// module list parsed from sibling settings files.
        /// </summary>
        private GradleResolveOptions GetGradleResolveConfigurationForSingleFile(string gradleBuild, IEnumerable<string> files, string baseDirectory, IScanArguments scanArguments)
        {
            var isGradleWrapperInstalled = GradleWrapperUtil.IsWrapperInstalled(Path.GetDirectoryName(Path.Combine(baseDirectory, gradleBuild)));

            var basePath = Path.GetDirectoryName(gradleBuild) ?? string.Empty;
            // Only settings files directly beside the build file match, by exact string
            // comparison. For a top-level root, basePath is empty and Path.Combine yields just
            // "settings.gradle".
            var settingsGradleFiles = files.Where(e => e == Path.Combine(basePath, SettingsGradleFile) || e == Path.Combine(basePath, SettingsGradleKtsFile));
            var modules = new List<string>();

            //Extract modules
            if (settingsGradleFiles.Any())
            {
                // Each listed settings file that exists on disk is read asynchronously, and Result
                // blocks until all reads finish. The preprocessed texts are split into trimmed
                // lines and concatenated, so lines from .gradle and .kts files are parsed as one
                // sequence.
                var content = settingsGradleFiles
                    .Select(settingsGradleFile => Path.Combine(baseDirectory, settingsGradleFile))
                    .Where(path => File.Exists(path))
                    .Select(async path =>
                    {
                        using (var reader = new StreamReader(path))
                        {
                            var fileContent = await reader.ReadToEndAsync();
                            var output = _commentsPreProcessor.PreProcess(fileContent);
                            if (!string.IsNullOrEmpty(output))
                            {
                                Logger.LogInformation($"Found settings file: {path}");
                            }

                            return output;
                        }
                    })
                    .WhenAllAsync()
                    .Result
                    .SelectMany(PreProcssContent);

                // The lines are materialized into an array because the include loop below indexes
                // forward into later lines.
                var lines = content.ToArray();
                if (lines.Any())
                {
                    //Get all indexes where the include is shown
                    var includesIndexes = lines.Select((value, index) => new
                    {
                        value,
                        index
                    }).Where(elem => elem.value.StartsWith("include") && !elem.value.StartsWith("includeBuild")).Select(e => e.index);
                    var findProjectLines = lines.Where(line => line.StartsWith("findProject"));
                    
                    //Get the modules each time and sub module
                    foreach (var index in includesIndexes)
                    {
                        // Counts the continuation lines consumed after the include line at index.
                        int extraLineIndex = 0;
                        do
                        {
                            var line = lines[index + extraLineIndex].Replace("\r", string.Empty);

                            // Single-quoted matches come before double-quoted ones. Only the first
                            // match is used, so on a line with both quote styles the single-quoted
                            // text wins.
                            var matches = _regexModuleExtractor.Matches(line).Concat(_regexModuleExtractorQuotes.Matches(line))
                                .Where(m => m.Success);
                            if (matches.Any())
                            {
                                // Worked example: include ':app', ':lib' matches "':app', ':lib'".
                                // Outer quotes and a leading colon are stripped, giving "app',
                                // ':lib". Splitting on commas and trimming spaces, quotes and
                                // colons from each end yields "app" and "lib". Inner colons
                                // survive, so ':a:b' stays "a:b".
                                var names = matches.First().Value.Replace("\"", string.Empty).Trim('\'').TrimStart(':').Trim(' ')
                                    .Split(',')
                                    .Select(e => e.Trim(" ':'".ToCharArray())).ToList();

                                for (int i = 0; i < names.Count; i++)
                                {
                                    // The alias lookup matches the whole quoted project path, so a
                                    // short name does not pick up the findProject line of a longer
                                    // name that contains it.
                                    var findProjectLine = findProjectLines.FirstOrDefault(projectLine => projectLine.Contains($"':{names[i]}'") || projectLine.Contains($"'{names[i]}'"));
                                    if (!string.IsNullOrEmpty(findProjectLine))
                                    {
                                        var match = Regex.Match(findProjectLine, RegexModuleAliasExtractor);
                                        if (match.Success)
                                        {
                                            // A nested alias keeps its parent path. For example,
                                            // name "p:c" with findProject(':p:c').name = 'x'
                                            // becomes "p:x", while a top-level name becomes just
                                            // "x".
                                            names[i] = !match.Groups[1].Value.IsNullOrEmpty()
                                                ? $"{match.Groups[1].Value}:{match.Groups[2].Value}"
                                                : match.Groups[2].Value;
                                        }
                                    }
                                }

                                // Duplicates are kept if the same module is included more than
                                // once.
                                modules.AddRange(names);
                            }

                            //Check if the next line is a bunch of modules
                            if (lines.Length - 1 == index + extraLineIndex) //EOF
                            {
                                // Stops at the last line so the lookahead below never indexes past
                                // the array.
                                break;
                            }

                            // FirstOrDefault returns '\0' for a blank next line, which is not a
                            // continuation character, so a blank line ends the include.
                            var nextLineFirstCharacter = lines[index + extraLineIndex + 1].Replace("\r", string.Empty).TrimStart(" \r\n\t".ToCharArray()).FirstOrDefault();
                            // A next line that starts with a quote or a comma continues the
                            // include, as in include 'a',\n 'b'.
                            if ("\"',".ToCharArray().Contains(nextLineFirstCharacter))
                            {
                                extraLineIndex++;
                            }
                            else
                            {
                                break;
                            }
                        } while (true);
                    }
                }
            }

            if (modules.Any())
            {
                Logger.LogInformation($"Modules found: {string.Join(", ", modules)}");
                // A non-empty include list takes precedence, and the ignore list is then not
                // applied at all.
                if (scanArguments.GradleModulesToInclude.IsNullOrEmpty())
                {
                    RemoveUnwantedModules(scanArguments, modules);
                }
                else
                {
                    modules = IncludeWantedModules(scanArguments, modules);
                }

                modules.ForEach(mod => Logger.Warning($"Module {mod} included!"));
            }

            return new GradleResolveOptions(isGradleWrapperInstalled, modules);
        }

        /// <summary>
        /// The result keeps the include list's order and any duplicates in it. Entries not found
        /// among the parsed modules are dropped, and matching is exact and case-sensitive.
        /// </summary>
        private List<string> IncludeWantedModules(IScanArguments scanArguments, ICollection<string> modules)
        {
            return scanArguments.GradleModulesToInclude.Where(included => modules.Any(mod => mod == included)).ToList();
        }

        /// <summary>
        /// Mutates the list in place. List.Remove drops only the first occurrence for each ignore
        /// entry, and names not present are a no-op.
        /// </summary>
        private void RemoveUnwantedModules(IScanArguments scanArguments, ICollection<string> modules)
        {
            if (scanArguments.GradleModulesToIgnore.IsNullOrEmpty())
            {
                return;
            }

            scanArguments.GradleModulesToIgnore.ForEach(moduleToIgnore =>
            {
                modules.Remove(moduleToIgnore);
            });
        }

        /// <summary>
        /// Splits text into lines on \n, \r\n or \r, trimming each one. Lines are yielded lazily
        /// while the reader stays open, and empty content yields no lines.
        /// </summary>
        internal static IEnumerable<string> PreProcssContent(string content)
        {
            using (var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(content))))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine()?.Trim();
                    yield return line;
                }
            }
        }
    }
}
