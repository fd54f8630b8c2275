/*
 * Pairs each ivy.xml with a build.xml that resolves it and emits IvyResolveOptions keyed by the
 * ivy file path. Paths are first sorted by case-insensitive file name into two lists. For each ivy
 * file, the build files are walked in input order. A build file in the same directory wins at
 * once; otherwise its XML is parsed for a basedir or an ivy:resolve file attribute that leads to
 * the ivy directory. Ivy files with no related build file get no entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;

namespace Peldera.SourceResolver
{
    public sealed class IvyResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IFileSystem _fileSystem;

        public IvyResolveOptionsAnalyzer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory, ScanArguments clientScanArguments)
        {
            DependencyResolutionConfiguration fileResolveConfigurationSet = new DependencyResolutionConfiguration();
            List<string> buildFileRelativePaths = new List<string>();
            List<string> ivyFileRelativePaths = new List<string>();

            foreach (string relativeFilePath in relativeFilePaths)
            {
                if (Path.GetFileName(relativeFilePath).EqualsIgnoreCase(Common.Ivy.ManifestFileName))
                {
                    Logger.Debug($"Found ivy.xml file: {relativeFilePath}");
                    ivyFileRelativePaths.Add(relativeFilePath);
                }
                else if (Path.GetFileName(relativeFilePath).EqualsIgnoreCase(Common.Ivy.BuildFileName))
                {
                    Logger.Debug($"Found build.xml file: {relativeFilePath}");
                    buildFileRelativePaths.Add(relativeFilePath);
                }
            }

            foreach (string ivyFileRelativePath in ivyFileRelativePaths)
            {
                (string buildFileDir, string buildFileRelativePath) = RelateBuildFileToIvyFile(baseDirectory, ivyFileRelativePath, buildFileRelativePaths);
                if (buildFileDir != null && buildFileRelativePath != null)
                {
                    Logger.Debug($"build.xml file: {buildFileRelativePath} resolves ivy.xml file: {ivyFileRelativePath}");
                    string buildFileDirRelative = RemoveBaseDirectory(baseDirectory, buildFileDir);
                    string buildFileRelativePathRelative = RemoveBaseDirectory(baseDirectory, buildFileRelativePath);
                    string ivyFileRelativePathRelative = RemoveBaseDirectory(baseDirectory, ivyFileRelativePath);
                    // The directory that linked the two files is what goes into the ReportFilesDir
                    // slot.
                    IvyResolveOptions ivyResolveOptions = new IvyResolveOptions(buildFileRelativePathRelative, buildFileDirRelative);
                    // Dictionary.Add throws if two ivy paths end up as the same key after the base
                    // directory is stripped.
                    fileResolveConfigurationSet.FileResolveConfigurations.Add(ivyFileRelativePathRelative, new ResolvingConfiguration
                    {
                        ResolveOptions = ivyResolveOptions
                    });
                }
            }

            return fileResolveConfigurationSet;
        }

        private string RemoveBaseDirectory(string baseDirectory, string fullFilePath)
        {
            // Removes every occurrence of baseDirectory, then any leading separators. For example,
            // "/src" and "/src/a/ivy.xml" give "a/ivy.xml".
            return fullFilePath.Replace(baseDirectory, string.Empty).TrimStart(Path.DirectorySeparatorChar);
        }

        private (string resolvedDir, string buildFilePath) RelateBuildFileToIvyFile(string baseDirectory, string ivyFileRelativePath, ICollection<string> buildFilesRelativePaths)
        {
            // The first build file in list order that relates wins, so input order decides ties.
            var ivyDir = Path.GetDirectoryName(ivyFileRelativePath) ?? string.Empty;
            foreach (string buildFileRelativePath in buildFilesRelativePaths)
            {
                var buildDir = Path.GetDirectoryName(buildFileRelativePath) ?? string.Empty;
                // Covers the following example:
                // folder/ivy.xml
                // folder/build.xml
                if (ivyDir.Equals(buildDir))
                {
                    return (buildDir, buildFileRelativePath);
                }
                else
                {
                    // Covers the following to examples:
                    // 1.  folder1/build.xml | project basedir="folder2"            | folder2/ivy.xml
                    // 2.  folder1/build.xml | ivy:resolve file="folder2/ivy.xml"   | folder2/ivy.xml
                    (string directory, string file) = ParseBuildFileToFindIvyFile(baseDirectory, ivyFileRelativePath, buildFileRelativePath);
                    if (directory != null && file != null)
                    {
                        return (directory, file);
                    }
                }
            }

            return (null, null);
        }

        private (string dir, string file) ParseBuildFileToFindIvyFile(string baseDirectory, string ivyFileRelativePath, string buildFileRelativePath)
        {
            try
            {
                string buildFileFullPath = Path.Combine(baseDirectory, buildFileRelativePath);
                string buildFileDir = Path.GetDirectoryName(buildFileRelativePath) ?? string.Empty;
                string ivyDir = Path.GetDirectoryName(ivyFileRelativePath) ?? string.Empty;
                // A failed read or a parse error lands in the catch below. It logs and returns
                // nulls, so the caller moves on to the next build file.
                var buildFileContent = _fileSystem.ReadFile(buildFileFullPath);


                XmlDocument buildFileXmlDoc = new XmlDocument();
                // With a null resolver, external resources that the document references are not
                // fetched while loading.
                buildFileXmlDoc.XmlResolver = null;

                buildFileXmlDoc.LoadXml(buildFileContent);

                var buildFileRootElement = buildFileXmlDoc.DocumentElement;
                if (buildFileRootElement != null)
                {
                    var buildDirAtt = buildFileRootElement.Attributes["basedir"]?.InnerText;
                    if (buildDirAtt != null)
                    {
                        buildDirAtt = buildDirAtt.TrimEnd('/');
                        // Worked example with '/' as separator: build file "folder1/build.xml"
                        // with basedir="../folder2/" is trimmed to "../folder2" and resolves to
                        // "folder2".
                        var resolvedDir = ResolveDirFromBuildFile(buildFileDir, buildDirAtt);
                        if (ivyDir.Equals(resolvedDir))
                        {
                            return (resolvedDir, buildFileRelativePath);
                        }
                    }

                    // GetElementsByTagName finds matching descendants at any depth and compares
                    // "ivy:resolve" against the qualified tag name.
                    foreach (XmlElement targetElement in buildFileRootElement.GetElementsByTagName("target"))
                    {
                        foreach (XmlElement ivyResolveElement in targetElement.GetElementsByTagName("ivy:resolve"))
                        {
                            var attrFile = ivyResolveElement.Attributes["file"]?.InnerText;
                            if (attrFile != null)
                            {
                                // Values holding a '$' property reference are skipped, so only
                                // literal paths are compared.
                                if (!attrFile.Contains('$'))
                                {
                                    // For example, file="../folder2/ivy.xml" becomes "../folder2",
                                    // which against build dir "folder1" resolves to "folder2".
                                    attrFile = attrFile.Replace("/ivy.xml", string.Empty);
                                    var resolvedDir = ResolveDirFromBuildFile(buildFileDir, attrFile);

                                    if (ivyDir.Equals(resolvedDir))
                                    {
                                        return (resolvedDir, buildFileRelativePath);
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Error($"Could not parse {buildFileRelativePath} file", e);
            }

            return (null, null);
        }

        /// <summary>
        /// Applies dirAtt's segments to the build file's directory. ".." pops the last segment, or
        /// does nothing once the list is empty. Every other segment, including ".", is appended as
        /// is.
        /// </summary>
        private static string ResolveDirFromBuildFile(string buildFileParentDir, string dirAtt)
        {
            // When the build file sits at the root, empty segments are dropped so the joined
            // result has no leading separator.
            var resolvedDir = new List<string>(buildFileParentDir.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries));
            var dirAttArr = new List<string>(dirAtt.Split(Path.DirectorySeparatorChar));
            foreach (var dirAttItem in dirAttArr)
            {
                if (dirAttItem.Equals(".."))
                {
                    if (resolvedDir.Count > 0)
                    {
                        resolvedDir.RemoveAt(resolvedDir.Count - 1);
                    }
                }
                else
                {
                    resolvedDir.Add(dirAttItem);
                }
            }

            // An empty result matches the empty directory of a root-level ivy.xml.
            if (resolvedDir.ToArray().Length == 0)
            {
                return string.Empty;
            }

            return String.Join(Path.DirectorySeparatorChar, resolvedDir.ToArray());
        }
    }
}
