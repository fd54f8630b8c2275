/*
 * Reads the console output of an sbt run for modules that could not be downloaded. For each one,
 * it writes a placeholder module into the local Ivy folder under the user context's file path.
 * Each placeholder holds an ivy.xml made from an embedded template and a jar copied from an
 * embedded resource. GenerateFallbackFiles returns the topmost folders it created, and
 * RemoveFallbackFiles deletes those folders recursively, so a caller passes the result of the
 * first to the second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.UserManagement;
using Peldera.SourceResolver.Utils.EmbeddedResources;

namespace Peldera.SourceResolver.DependencyManagerServices.Sbt
{
    public sealed class SbtFallbackService : ISbtFallbackService
    {
        /// <summary>
        /// Captures the rest of the line after "Error downloading"; for example, "Error downloading
        /// org.foo:bar:1.0" gives dep "org.foo:bar:1.0".
        /// </summary>
        private const string ErrorModuleNotFoundRegex = "Error\\s*downloading\\s*(?<dep>[^\\n]*)";
        /// <summary>
        /// Splits "org.foo:bar:1.0" into organisation "org.foo", module "bar" and revision "1.0".
        /// </summary>
        private const string ErrorModuleDataRegex = "(?<organisation>.*):(?<module>.*):(?<revision>.*)";
        /// <summary>
        /// Captures the rest of the line after "module not found:", such as "org.foo#bar;1.0".
        /// </summary>
        private const string WarnModuleNotFoundRegex = "module\\s*not\\s*found:\\s*(?<dep>[^\\n]*)";
        /// <summary>
        /// Splits "org.foo#bar;1.0" into organisation "org.foo", module "bar" and revision "1.0".
        /// </summary>
        private const string WarnModuleDataRegex = "(?<organisation>.*)#(?<module>.*);(?<revision>.*)";
        private readonly IUserContext _userContext;
        private readonly IExtendedLogger _logger;

        public SbtFallbackService(IUserContext userContext, IExtendedLogger logger)
        {
            _userContext = userContext;
            _logger = logger;
        }

        /// <summary>
        /// The template is read once for all modules. Modules that cannot be parsed give null and
        /// are dropped. ToList runs the selection at once, so the files are written during this
        /// call.
        /// </summary>
        public IEnumerable<string> GenerateFallbackFiles(string commandOutput)
        {
            var failedModules = GetFailedModules(commandOutput);
            var ivyTemplate = ReadIvyDependencyTemplate();
            
            return failedModules
                .Select(failedModule => CreateDependencyFolder(failedModule, ivyTemplate))
                .Where(depFolder => depFolder != null)
                .ToList();
        }

        /// <summary>
        /// Deletes each folder with its contents. A failure is logged and the loop goes on to the
        /// next folder.
        /// </summary>
        public void RemoveFallbackFiles(IEnumerable<string> depFolders)
        {
            foreach (var dep in depFolders)
            {
                try
                {
                    Directory.Delete(dep, true);
                }
                catch(Exception e)
                {
                    _logger.Error($"Failed to delete directory {dep} due to an error", e);
                }
            }
        }

        private string CreateDependencyFolder(string failedModule, string ivyTemplate)
        {
            // The warning format is tried first and the colon format second. If neither matches,
            // no files are written and null is returned.
            var match = Regex.Match(failedModule, WarnModuleDataRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                match = Regex.Match(failedModule, ErrorModuleDataRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            }

            if (!match.Success)
            {
                return null;
            }

            var module = match.Groups["module"].Value;
            var revision = match.Groups["revision"].Value;
            var organisation = match.Groups["organisation"].Value;

            // The template's placeholders are "@module", "@revision" and "@organization", spelled
            // with a z.
            var xmlContent = ivyTemplate.Replace("@module", module);
            xmlContent = xmlContent.Replace("@revision", revision);
            xmlContent = xmlContent.Replace("@organization", organisation);

            var ivyPath = GetOrganisationFolder(organisation);
            var depPath = Path.Combine(ivyPath, module, revision);
            // The topmost folder that this call creates is returned, so RemoveFallbackFiles deletes
            // only what the fallback wrote and never a folder that was already there.
            var createdPath = new[] { ivyPath, Path.Combine(ivyPath, module), depPath }.FirstOrDefault(path => !Directory.Exists(path));

            // Both writers log and swallow their own errors, so the folder is still returned if a
            // write fails.
            WriteDependencyXmlFile(depPath, xmlContent);
            WriteDependencyJarFile(depPath, module);

            // Null when all three folders already existed; GenerateFallbackFiles drops it, so
            // nothing that was already there is deleted later.
            return createdPath;
        }

        private string GetOrganisationFolder(string organization)
        {
            return Path.Combine(_userContext.GetUserFilePath(), ".ivy2", "local", organization);
        }

        /// <summary>
        /// The warning format is searched first, and the error format only when no warning matches.
        /// The HashSet removes duplicate trimmed entries, so each module is written once.
        /// </summary>
        private IEnumerable<string> GetFailedModules(string commandOutput)
        {
            var matches = Regex.Matches(commandOutput, WarnModuleNotFoundRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if(!matches.Any())
            { 
                matches = Regex.Matches(commandOutput, ErrorModuleNotFoundRegex, RegexOptions.Multiline | RegexOptions.IgnoreCase);
            }

            var failedModules = new HashSet<string>();

            foreach (Match match in matches)
            {
                failedModules.Add(match.Groups["dep"].Value.Trim());
            }

            return failedModules;
        }

        private string ReadIvyDependencyTemplate()
        {
            using var templateStream = new EmbeddedResourceKey<NamespaceProvider>("Resources.ivy.xml").OpenResourceStream();
            using var reader = new StreamReader(templateStream);
            return reader.ReadToEnd();
        }
        
        private void WriteDependencyXmlFile(string fileDir, string fileContent)
        {
            try
            {
                // The descriptor goes to <revision folder>/ivys/ivy.xml, and Create makes any
                // missing parent folders.
                var fileInfo = new FileInfo(Path.Combine(fileDir, "ivys", "ivy.xml"));
                fileInfo.Directory?.Create();
                File.WriteAllText(fileInfo.FullName, fileContent);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to create dependency xml file {fileDir} due to an error", e);
            }
        }

        private void WriteDependencyJarFile(string fileDir, string module)
        {
            try
            {
                // The jar goes to <revision folder>/jars/<module>.jar.
                var fileInfo = new FileInfo(Path.Combine(fileDir, "jars", module + ".jar"));
                fileInfo.Directory?.Create();

                using var jarStream = new EmbeddedResourceKey<NamespaceProvider>("Resources.jar-file.jar").OpenResourceStream();
                using var fileStream = fileInfo.OpenWrite();
                jarStream.CopyTo(fileStream);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to create dependency jar file {fileDir} due to an error", e);
            }
        }
    }
}
