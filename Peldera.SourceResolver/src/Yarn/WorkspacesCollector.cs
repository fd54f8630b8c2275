/*
 * Finds the workspace manifests listed in a manifest's workspaces array and reads them. A regex
 * pulls the array out of the raw text, and each entry becomes a glob ending in the manifest file
 * name. Every match under the working directory is read into a map from full path to content.
 * Entries that match nothing are logged as warnings and skipped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace Peldera.SourceResolver.Yarn
{
    public sealed class WorkspacesCollector
    {
        /// <summary>
        /// Captures everything between the opening bracket and the first closing bracket. Only an
        /// array written directly after the key matches; an object written there yields no
        /// workspaces.
        /// </summary>
        private const string WorkspacesRegex = @"""workspaces""\s*:\s*\[(?<workspaces>[^\]]*)]";

        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        public WorkspacesCollector(IExtendedLogger logger, IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public Dictionary<string, string> CollectWorkspacesFiles(string workingDirectory, string originalFileContent)
        {
            var workspacesFiles = new Dictionary<string, string>();
            IEnumerable<string> workspaces = GetWorkspaces(originalFileContent);
            var directory = new DirectoryInfoWrapper(new DirectoryInfo(workingDirectory));
            foreach (string workspace in workspaces)
            {
                string workspacePattern = GetWorkspacePattern(workspace);
                var matcher = new Matcher();
                matcher.AddInclude(workspacePattern);
                PatternMatchingResult result = matcher.Execute(directory);

                if (!result.HasMatches)
                {
                    _logger.Warning($"Could not find workspace: {workspace}");
                }
                else
                {
                    GetWorkspacesPackageJson(workingDirectory, result.Files, workspacesFiles);
                }
            }

            return workspacesFiles;
        }

        private void GetWorkspacesPackageJson(string workingDirectory, IEnumerable<FilePatternMatch> matchedFiles, IDictionary<string, string> workspacesFiles)
        {
            foreach (FilePatternMatch file in matchedFiles)
            {
                // Matcher paths are relative to the working directory, so they are joined back to
                // it for the file system calls and for use as dictionary keys.
                string filePath = Path.Combine(workingDirectory, file.Path);
                if (!_fileSystem.FileExists(filePath))
                {
                    continue;
                }
                
                string fileContent = _fileSystem.ReadFile(filePath);
                if (!string.IsNullOrWhiteSpace(fileContent))
                {
                    // Empty or whitespace-only files are left out; a file matched by two workspace
                    // entries makes Add throw ArgumentException.
                    workspacesFiles.Add(filePath, fileContent);
                }
            }
        }

        private static IEnumerable<string> GetWorkspaces(string originalFileContent)
        {
            var workspaces = new List<string>();
            Match workspacesMatch = Regex.Match(originalFileContent,WorkspacesRegex);
            if (!workspacesMatch.Success)
            {
                return workspaces;
            }

            string[] modules = workspacesMatch.Groups["workspaces"].Value.Replace("\"", string.Empty).Split(',');
            workspaces.AddRange(modules.Select(workspace => workspace.Trim()));
            return workspaces;
        }

        private static string GetWorkspacePattern(string workspace)
        {
            workspace = workspace.Replace(@"\\", "/").TrimEnd('/')
                .Trim();
            
            return workspace + "/" + global::Peldera.Common.Yarn.ManifestFileName;
        }
    }
}
