using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Common;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    ///     Generate pip resolving options
    /// </summary>
    public sealed class PipResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        /// <summary>
        /// The root marker: GetParentDirectoryNameInConfig yields it for a top-level file, and it
        /// ends the upward walk in FindWildCardConfig.
        /// </summary>
        public static readonly string RootConfigProjectPath = ".";
        public static readonly string ProjectPathConfigWildCard = "*";
        public static readonly char ProjectPathConfigSeparator = '/';
        /// <summary>
        /// A requirements line whose first space-separated token equals this is treated as a
        /// reference to another requirements file.
        /// </summary>
        public static readonly string PipRecursiveFileOption = "-r";
        
        /// <summary>
        /// Used only to read requirements files while following their "-r" references.
        /// </summary>
        private readonly IFileSystem _fileSystem;

        /// <summary>
        ///     Ctor
        /// </summary>
        public PipResolveOptionsAnalyzer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <inheritdoc cref="IResolveOptionsAnalyzer.GenerateResolveOptions" />
        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory,
            ScanArguments clientScanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
            var referencedFilesList = new List<string>();
            // Paths that do not match the requirements pattern get no configuration and are not
            // searched for references.
            foreach (var filePath in relativeFilePaths.Where(p => Common.Pip.PipRequirementsScanPattern.IsMatchingAnyPattern(p)))
            {
                AddToDependencyResolutionConfiguration(filePath, clientScanArguments, dependencyResolutionConfiguration);
                // References are only collected here and configured after the loop, once every
                // scanned file already has its own entry.
                referencedFilesList.AddRange(CheckForReferencedFiles(filePath, baseDirectory));
            }

            // A file referenced by several requirements files appears once here; a file that was
            // already scanned is skipped, since adding it again would collide in the dictionary Add below.
            referencedFilesList = referencedFilesList.Distinct()
                .Where(referencedFile => !dependencyResolutionConfiguration.FileResolveConfigurations.ContainsKey(referencedFile))
                .ToList();
            foreach (var referencedFile in referencedFilesList)
            {
                // Each referenced file gets its Python versions from its own directory, not from
                // the file that referenced it.
                AddToDependencyResolutionConfiguration(referencedFile, clientScanArguments, dependencyResolutionConfiguration);
            }
            
            return dependencyResolutionConfiguration;
        }

        // Find version for given file path or by wildcard in it's parents (path is given in unix format, i.e directories are separated by '/')
        // Return whether was found and it's value in configuredValue
        private static bool FindWildCardConfig(string configProjectPath,
            IReadOnlyDictionary<string, PythonVersion> projectRelativePathsToPythonVersionsMapping, out PythonVersion configuredValue)
        {
            // Go from given file path and up until first wildcard is found
            configuredValue = default;
            while (configProjectPath != RootConfigProjectPath)
            {
                if (projectRelativePathsToPythonVersionsMapping.TryGetValue(
                    configProjectPath + ProjectPathConfigSeparator + ProjectPathConfigWildCard,
                    out var pathSpecificValue))
                {
                    configuredValue = pathSpecificValue;
                    return true;
                }

                configProjectPath = GetParentDirectoryNameInConfig(configProjectPath);
            }

            // Now root wildcard
            if (configProjectPath == RootConfigProjectPath &&
                projectRelativePathsToPythonVersionsMapping.TryGetValue(ProjectPathConfigWildCard, out var wildCardValue))
            {
                configuredValue = wildCardValue;
                return true;
            }

            return false;
        }
        /// <summary>
        /// Only '/' counts as a separator. "a/b/req.txt" gives "a/b", while "req.txt" and
        /// "/req.txt" have no non-empty prefix and give ".".
        /// </summary>
        private static string GetParentDirectoryNameInConfig(string path)
        {
            var lastSeparatorIndex = path.LastIndexOf(ProjectPathConfigSeparator);
            var parentDirectoryPath = lastSeparatorIndex < 0 ? string.Empty : path[..lastSeparatorIndex];

            if (string.IsNullOrEmpty(parentDirectoryPath))
            {
                parentDirectoryPath = RootConfigProjectPath;
            }

            return parentDirectoryPath;
        }
        
        private void AddToDependencyResolutionConfiguration(string path, ScanArguments clientScanArguments, DependencyResolutionConfiguration config)
        {
            var defaultVersionsByPriority = PipResolveOptions.DefaultVersionsByPriority;
            var parentDirectoryPath = GetParentDirectoryNameInConfig(path);
            
            // The exact directory key is checked before any wildcard. For example,
            // "svc/requirements.txt" with {"svc": V2, "*": V3} resolves to V2.
            if (clientScanArguments.ProjectRelativePathsToPythonVersionsMapping.TryGetValue(parentDirectoryPath, out var priorityPythonVersion) ||
                FindWildCardConfig(parentDirectoryPath, clientScanArguments.ProjectRelativePathsToPythonVersionsMapping, out priorityPythonVersion))
            {
                // A configured version replaces the whole priority list, so GetPipConfigs tries
                // only that version and falls back to none.
                defaultVersionsByPriority = new List<PythonVersion> { priorityPythonVersion };
            }
            else
            {
                defaultVersionsByPriority = PipResolveOptions.DefaultVersionsByPriority;
            }
            
            var internalResolveOptions = new PipResolveOptions { VersionsByPriority = defaultVersionsByPriority };

            config.FileResolveConfigurations.Add(path, new ResolvingConfiguration {ResolveOptions = internalResolveOptions});
        }

        private ICollection<string> CheckForReferencedFiles(string relativeFilePath, string baseDirectory, ICollection<string> referencedFileCollection = null)
        {
            var returnReferencedFiles = referencedFileCollection ?? new List<string>();

            var fullRequirementsFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // Reads the whole file and drops empty lines after splitting on either line ending.
            var lines = _fileSystem.ReadFile(fullRequirementsFilePath).Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (var line in lines)
            {
                var split = line.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                // A line needs at least two space-separated tokens, with the first exactly "-r".
                // Forms such as "-rbase.txt" are therefore not followed.
                if (split.Length <= 1 || !PipRecursiveFileOption.Equals(split[0])) continue;
                
                // The reference is taken relative to the referencing file's directory in config
                // form: "a/req.txt" with "-r base.txt" gives "a/base.txt", and a top-level file
                // gives "./base.txt".
                var childrenReferencedFile = GetParentDirectoryNameInConfig(relativeFilePath) + ProjectPathConfigSeparator + split[1];
                var childFullPath = Path.GetFullPath(Path.Combine(baseDirectory, childrenReferencedFile));
                // A reference that resolves outside the base directory, such as "-r ../../x.txt",
                // is skipped and never read.
                if (!IsWithinBaseDirectory(baseDirectory, childFullPath)) continue;

                // Paths are compared by full path, so different spellings of one file match. The
                // path is still added each time and later de-duplicated by Distinct, but recursion
                // happens only on the first visit, which makes reference cycles terminate.
                var alreadyVisited = returnReferencedFiles.Any(referencedFile =>
                    string.Equals(Path.GetFullPath(Path.Combine(baseDirectory, referencedFile)), childFullPath, StringComparison.Ordinal));
                returnReferencedFiles.Add(childrenReferencedFile);
                if (alreadyVisited) continue;

                // The same collection is passed down and returned, so all levels of recursion
                // append to a single list.
                returnReferencedFiles = CheckForReferencedFiles(childrenReferencedFile, baseDirectory, returnReferencedFiles);
            }

            return returnReferencedFiles;
        }

        /// <summary>
        /// A path is inside the base when the relative path from the base neither is rooted nor
        /// climbs with "..". For example, with base /repo, /repo/a.txt gives "a.txt" and is
        /// accepted, while /other/x gives "../other/x" and is rejected. An empty base means the
        /// current directory.
        /// </summary>
        private static bool IsWithinBaseDirectory(string baseDirectory, string fullPath)
        {
            var baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            var relativePath = Path.GetRelativePath(baseFullPath, fullPath);
            return !Path.IsPathRooted(relativePath) &&
                   relativePath != ".." &&
                   !relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                   !relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
        }
    }
}
