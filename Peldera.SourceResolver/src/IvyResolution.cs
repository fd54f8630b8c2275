/*
 * Prepares and describes the Ant run that makes Ivy write XML dependency reports. PrepareBuildFile
 * reads the configuration names from the Ivy manifest and inserts a target after the build file's
 * last target that runs ivy:resolve and then ivy:report. It returns the original build file text
 * so that text can be written back later. BuildArgs formats the ant command that calls the added
 * target. The context keys name where the build file path, its original content and the reports
 * directory are stored between steps, and ParseBuildCommandError turns a failed run into an
 * installation exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.UserManagement;

namespace Peldera.SourceResolver
{
    public static class IvyResolution
    {
        /// <summary>
        /// Has no members and is used as a type argument, as in
        /// DependencyCommandOutput&lt;IvyResolution.IvyCli&gt;. Its protected constructor leaves
        /// only derived types constructible.
        /// </summary>
        public abstract class IvyCli
        {
            protected IvyCli()
            {
            }
        }

        /// <summary>
        /// The placeholders are the build file, the target name and any additional arguments, in
        /// that order.
        /// </summary>
        public const string BuildCommand = "ant -file {0} {1} {2}";
        public const string CheckInstalled = "ant -version";
        public const string IvyReportFilesDir = "ivyReports";
        public static readonly string BuildFileOriginalContentKey = "IvyResolution_BUILD_FILE_ORIGINAL_CONTENT";
        public static readonly string BuildFileRelativePathKey = "IvyResolution_BUILD_FILE_RELATIVE_PATH";
        public static readonly string ManifestFileKey = "IvyResolution_MANIFEST_FILE";
        public static readonly string IvyReportFilesDirKey = "IvyResolution_IVY_REPORT_FILES_DIR";
        public static readonly string IvyReportFilesFolderKey = "IvyResolution_IVY_REPORT_DISPOSABLE_FOLDER";
        public const string IvyResolutionScope = "IvyResolution";
        private const string IvyDependencyTreeOutputFile = "ivy_dependency_tree_output.txt";
        private const string ReportGenerationTargetName = "generateIvyReportsForDependencyScan";

        /// <summary>
        /// Only the file name of the build file goes into the command, so the command must run in
        /// the directory holding it. For sub/build.xml with additional arguments -v, the command is
        /// "ant -file build.xml generateIvyReportsForDependencyScan -v".
        /// </summary>
        public static DependencyCommandArguments<TServiceMarker> BuildArgs<TServiceMarker>(string workingDirectory,
            string buildFileRelativeFilePath, string manifestFileRelativeFilePath, string additionalArguments)
        {
            var outputFilePath = Path.Combine(workingDirectory, IvyDependencyTreeOutputFile);
            return new DependencyCommandArguments<TServiceMarker>(workingDirectory,
                string.Format(BuildCommand, Path.GetFileName(buildFileRelativeFilePath), ReportGenerationTargetName,additionalArguments),
                outputFilePath, manifestFileRelativeFilePath)
            {
                RetrieveAllOutput = true
            };
        }

        /// <summary>
        /// The original text is read before the build file is rewritten and is returned so the
        /// caller can restore the file after the run. Manifest problems throw before the build file
        /// is touched.
        /// </summary>
        public static string PrepareBuildFile(string workingDirectory, string buildFileRelativeFilePath,
            string manifestFileRelativeFilePath, IFileSystem fileSystem, IExtendedLogger logger)
        {
            var buildFileFullPath = Path.Combine(workingDirectory, buildFileRelativeFilePath);
            var manifestFileFullPath = Path.Combine(workingDirectory, manifestFileRelativeFilePath);
            var originalContent = fileSystem.ReadFile(buildFileFullPath);
            var ivyConfigurations = FetchConfigurationsFromIvyFile(manifestFileFullPath, fileSystem, logger);
            ChangeBuildFile(buildFileFullPath, originalContent, ivyConfigurations, fileSystem);
            return originalContent;
        }

        /// <summary>
        /// The folder is created only when it does not exist, but exclusive permissions for the
        /// user context are assigned in both cases.
        /// </summary>
        public static DisposableFolder CreateIvyReportsDisposableFolder(string ivyReportsFolderDir,
            IUserContext userContext, IPermissionsManager permissionsManager, IExtendedLogger logger)
        {
            var disposableFolder = new DisposableFolder(ivyReportsFolderDir, logger);
            if (!Directory.Exists(ivyReportsFolderDir))
            {
                disposableFolder.Create();
            }

            permissionsManager.AssignExclusivePermissions(ivyReportsFolderDir, userContext);
            return disposableFolder;
        }
        
        /// <summary>
        /// Collects the names of all conf elements under every configurations element, comma-joined
        /// in document order: confs compile and test give "compile,test". A manifest with no
        /// configurations element gives "default". Any read or parse failure becomes a
        /// PrerequisiteException carrying the full exception text.
        /// </summary>
        private static string FetchConfigurationsFromIvyFile(string manifestFileFullPath, IFileSystem fileSystem, IExtendedLogger logger)
        {
            try
            {
                var manifestContentStr = fileSystem.ReadFile(manifestFileFullPath);
                var ivyDocument = new XmlDocument();
                ivyDocument.LoadXml(manifestContentStr);
                var rootNode = ivyDocument.DocumentElement;
                var configurationsDefValue = "default";
                if (rootNode != null)
                {
                    var configurationsNode = rootNode.GetElementsByTagName("configurations");
                    if (configurationsNode.Count > 0)
                    {
                        var confsInformation = new List<string>();
                        foreach (var conf in configurationsNode)
                        {
                            var tempConf = (XmlElement) conf!;
                            var elementsByTagName = tempConf.GetElementsByTagName("conf");
                            foreach (XmlElement elm in elementsByTagName)
                            {
                                confsInformation.Add(elm.Attributes["name"]?.InnerText!);
                            }
                        }

                        configurationsDefValue = string.Join(',', confsInformation.ToArray());
                        logger.Debug("Found Ivy configurations: " + configurationsDefValue);
                        return configurationsDefValue;
                    }
                }
                logger.Debug("Found Ivy configurations: " + configurationsDefValue);
                return configurationsDefValue;
            }
            catch (Exception exception)
            {
                throw new PrerequisiteException("Error fetching Ivy configurations", ResolvingModuleType.Ivy,
                    string.Empty, "Error fetching Ivy configurations", exception.ToString());
            }
        }
        
        /// <summary>
        /// The file is read and parsed again here. buildFileOriginalContent is only used to restore
        /// the file if any step of the rewrite fails.
        /// </summary>
        private static void ChangeBuildFile(string buildFileFullPath, string buildFileOriginalContent,
            string ivyConfigurations, IFileSystem fileSystem)
        {
            try
            {
                var xmlContentStr = fileSystem.ReadFile(buildFileFullPath);
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xmlContentStr);
                var rootNode = xmlDocument.DocumentElement;
                if (rootNode != null)
                {
                    var targetNodes = rootNode.GetElementsByTagName("target");
                    if (targetNodes.Count > 0)
                    {
                        // GetElementsByTagName returns matches in document order, so the new
                        // target goes right after the last target anywhere in the file, as its
                        // sibling.
                        var lastTargetNode = targetNodes.Item(targetNodes.Count - 1);
                        var ivyTargetNode = CreateIvyTargetNode(xmlDocument, ivyConfigurations);
                        if (lastTargetNode != null && lastTargetNode.ParentNode != null)
                        {
                            lastTargetNode.ParentNode.InsertAfter(ivyTargetNode, lastTargetNode);
                        }
                    }
                    
                    // When the file has no target element, the document is still written back,
                    // reserialized but without the new target.
                    xmlContentStr = xmlDocument.OuterXml;
                    File.WriteAllText(new FileInfo(buildFileFullPath).FullName, xmlContentStr);
                }
            }
            catch (Exception exception)
            {
                fileSystem.RestoreContent(buildFileFullPath, buildFileOriginalContent);
                throw new PrerequisiteException("Error changing build.xml file", ResolvingModuleType.Ivy,
                    string.Empty, "Error changing build.xml file", exception.ToString());
            }
        }

        private static XmlNode CreateIvyReportNode(XmlDocument doc, string ivyConfigurations)
        {
            // The ivy prefix bound to Ivy's Ant library namespace makes Ant treat this element as
            // the Ivy report task.
            var ivyReport = doc.CreateElement("ivy", "report", "antlib:org.apache.ivy.ant");
            
            var ivyReportGraph = doc.CreateAttribute("graph");
            ivyReportGraph.Value = "false";
            var ivyReportXsl = doc.CreateAttribute("xsl");
            ivyReportXsl.Value = "false";
            var ivyReportXml = doc.CreateAttribute("xml");
            ivyReportXml.Value = "true";
            var ivyReportConf = doc.CreateAttribute("conf");
            ivyReportConf.Value = ivyConfigurations;
            var ivyReportToDir = doc.CreateAttribute("todir");
            // Only XML output is requested, into a folder with the same name as IvyReportFilesDir.
            ivyReportToDir.Value = "./ivyReports";
            
            ivyReport.Attributes.Append(ivyReportGraph);
            ivyReport.Attributes.Append(ivyReportXsl);
            ivyReport.Attributes.Append(ivyReportXml);
            ivyReport.Attributes.Append(ivyReportConf);
            ivyReport.Attributes.Append(ivyReportToDir);
            return ivyReport;
        }
        
        private static XmlNode CreateIvyTargetNode(XmlDocument doc, string ivyConfigurations)
        {
            var ivyReportNode = CreateIvyReportNode(doc, ivyConfigurations);
            var target = doc.CreateElement("target");
            
            var targetName = doc.CreateAttribute("name");
            targetName.Value = ReportGenerationTargetName;
            var targetDescription = doc.CreateAttribute("description");
            targetDescription.Value = "Generate Ivy report files";

            target.Attributes.Append(targetName);
            target.Attributes.Append(targetDescription);
            
            // resolve is appended before report so the report follows a resolution done by the
            // same target.
            var ivyResolveElement = doc.CreateElement("ivy", "resolve", "antlib:org.apache.ivy.ant");

            target.AppendChild(ivyResolveElement);
            target.AppendChild(ivyReportNode);
            
            return target;
        }
        
        internal static Exception ParseBuildCommandError(string processOutput, string processError, IScanMetadataCollectionScope diagnosticsScope, string buildFilePath, string additionalArguments)
        {
            // Uses the stored relative build file path rather than just the file name that
            // BuildArgs uses, so the message shows which build file failed.
            var commandLine = string.Format(BuildCommand, buildFilePath, ReportGenerationTargetName, additionalArguments);
            var message = $"Failed to run \"{commandLine}\" command";
            // Records a fixed diagnostic value under processOutput_Failure in the current scope.
            // The process output and error text go into the exception.
            diagnosticsScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
            return new InstallDependenciesFailureException(message, ResolvingModuleType.Ivy, BuildCommand, processError, processOutput);
        }
    }
}
