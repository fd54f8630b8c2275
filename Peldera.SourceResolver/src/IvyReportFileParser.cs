/*
 * Reads the XML report files that Ivy wrote into one directory and turns them into dependency
 * records, either as a flat V1 dictionary or by feeding a V2 resolution service. Both paths
 * deserialize every file in the directory and skip evicted revisions. Each caller is compared with
 * the report's own organisation, module and revision to decide whether a dependency is direct.
 * Records are keyed by "organisation:name:version" strings, so the same module found in several
 * report files becomes one entry. The V2 path gathers nodes and parent-to-child key lists first
 * and hands them to the service only after all files are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver
{
    public sealed class IvyReportFileParser : IIvyReportFileParser
    {
        private readonly IExtendedLogger _logger;

        public IvyReportFileParser(IExtendedLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Any failure, such as a missing directory or an unreadable or malformed file, is wrapped
        /// in one Exception with a fixed message and the original as inner exception. In that case
        /// no partial dictionary is returned.
        /// </summary>
        public IDictionary<ResolvedDependencyId, ResolvedDependencyV1> ResolveReportFile(string ivyReportFilesDir)
        {
            var flatDependenciesWithParents = new Dictionary<ResolvedDependencyId, ResolvedDependencyV1>();

            try
            {
                // GetFiles lists every file in the directory, not only XML files, and each one is
                // handed to the serializer.
                var reportFiles = Directory.GetFiles(ivyReportFilesDir);
                var flatDependencies = new Dictionary<string, ResolvedDependencyV1>();

                foreach (var xmlFilePath in reportFiles)
                {
                    _logger.Debug($"Found {xmlFilePath} report file to analyze");
                    var xmlSerializer = new XmlSerializer(typeof(IvyReportFile));
                    using (var stream = new FileStream(xmlFilePath, FileMode.Open))
                    {
                        // A deserialized object that is not an IvyReportFile is skipped instead of
                        // failing the run.
                        if (xmlSerializer.Deserialize(stream) is IvyReportFile repFile)
                        {
                            // Organisation, module and revision of the report's own project. A
                            // caller equal to all three marks a dependency as direct.
                            var projectOrganisation = repFile.Info.Organisation;
                            var projectModule = repFile.Info.Module;
                            var projectRevision = repFile.Info.Revision;

                            if (repFile.Dependencies.Modules != null)
                            {
                                foreach (var reportModule in repFile.Dependencies.Modules)
                                {
                                    ProcessModules(reportModule, projectOrganisation, projectModule, projectRevision,
                                        flatDependencies);
                                }
                            }
                        }
                    }
                }

                // A second pass re-keys the string-keyed entries by their ResolvedDependencyId
                // through AddOrMergeValue.
                foreach (var (depKey, flatDep) in flatDependencies)
                {
                    flatDependenciesWithParents.AddOrMergeValue(flatDep);
                }
            }
            catch (Exception exception)
            {
                throw new Exception("Failed to resolve Ivy dependencies due to an unexpected error", exception);
            }

            return flatDependenciesWithParents;
        }

        /// <summary>
        /// Errors are logged and rethrown unchanged with their stack, unlike ResolveReportFile,
        /// which wraps them.
        /// </summary>
        public void ResolveReportFileNewTree(IDependencyResolutionService dependencyResolutionService, string ivyReportFilesDir)
        {
            try
            {
                var resolvedDependencies = new Dictionary<string, ResolvedDependencyV2>();
                var reportFiles = Directory.GetFiles(ivyReportFilesDir);
                // Maps a node key to the keys of its children. Both node-creating helpers add a
                // list whenever they add a node, so lookups by parent key always find one.
                var childDeps = new Dictionary<string, List<string>>();
                
                foreach (var xmlFilePath in reportFiles)
                {
                    _logger.Debug($"Found {xmlFilePath} report file to analyze");
                    var xmlSerializer = new XmlSerializer(typeof(IvyReportFile));
                    // The using declaration closes the stream at the end of each loop iteration,
                    // including when the file is skipped by continue.
                    using var stream = new FileStream(xmlFilePath, FileMode.Open);
                    if (xmlSerializer.Deserialize(stream) is not IvyReportFile repFile)
                        continue;
                    var projectOrganisation = repFile.Info.Organisation;
                    var projectModule = repFile.Info.Module;
                    var projectRevision = repFile.Info.Revision;

                    foreach (var reportModule in repFile.Dependencies.Modules.EmptyIfNull())
                    {
                        ResolveDependency(resolvedDependencies, childDeps, reportModule, projectOrganisation, projectRevision, projectModule);
                    }
                }

                // Each node is added to the service and then linked to its children. Every child
                // key came from ProcessDependency, which stored that key, so the indexer lookup
                // finds it.
                foreach (var (key, dependency) in resolvedDependencies)
                {
                    dependencyResolutionService.AddDependency(dependency);
                    if (!childDeps.TryGetValue(key, out var children))
                        continue;
                    
                    foreach (var child in children)
                    {
                        dependencyResolutionService.AddChildDependency(dependency, resolvedDependencies[child]);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Error("Failed to resolve Ivy dependencies due to an unexpected error", exception);
                throw;
            }
        }

        /// <summary>
        /// Revisions with Evicted set are skipped. Every other revision is paired with each of its
        /// callers, so a revision listed with three callers produces three ProcessCallers calls.
        /// </summary>
        private static void ProcessModules(ModuleIvyReport reportModule, string projectOrganisation,
            string projectModule, string projectRevision,
            IDictionary<string, ResolvedDependencyV1> flatDependencies)
        {

            var dependencyOrganisation = reportModule.Organisation;
            var dependencyName = reportModule.Name;

            foreach (var currentRevision in reportModule.Revisions)
            {
                var dependencyVersion = currentRevision.Name;
                if (currentRevision.Evicted != null)
                {
                    continue;
                }

                foreach (var caller in currentRevision.Callers)
                {
                    ProcessCallers(caller, projectOrganisation, projectModule, projectRevision, dependencyOrganisation,
                        dependencyName, dependencyVersion, flatDependencies);
                }
            }
        }

        private static void ProcessCallers(CallerIvyReport caller, string projectOrganisation,
            string projectModule, string projectRevision, string dependencyOrganisation, string dependencyName,
            string dependencyVersion,
            IDictionary<string, ResolvedDependencyV1> flatDependencies)
        {
            var callerOrganisation = caller.Organisation;
            var callerModule = caller.Name;
            var callerRevision = caller.CallerRevision;
            // Direct only when the caller matches the project on all three fields. A caller that
            // differs only in revision counts as another module.
            var isDirect = projectOrganisation.Equals(callerOrganisation) && projectModule.Equals(callerModule) &&
                           projectRevision.Equals(callerRevision);
            
            var moduleResolvedDependency =
                ResolvedDependencyCreatorV1.CreateIvy(dependencyOrganisation, dependencyName, dependencyVersion, isDirect);
            // The caller record gets the same isDirect flag, but it is only stored when isDirect
            // is false, so stored caller records start as indirect.
            var callerResolvedDependency =
                ResolvedDependencyCreatorV1.CreateIvy(callerOrganisation, callerModule, callerRevision, isDirect);
            var moduleString = dependencyOrganisation + ":" + dependencyName + ":" + dependencyVersion;
            var callerString = callerOrganisation + ":" + callerModule + ":" + callerRevision;

            AddOrUpdateModuleAndOrCaller(isDirect, moduleResolvedDependency, callerResolvedDependency, moduleString,
                callerString, flatDependencies);
        }

        /// <summary>
        /// Module and caller both known: link caller to module if not yet linked. Module known,
        /// caller unknown: add the caller with the link when indirect, otherwise mark the module
        /// direct. Module unknown: when indirect, link it under a new or existing caller, then add
        /// the module. The project itself is never stored. Example: project calls a:x:1, a:x:1
        /// calls b:y:2; handling b:y:2 first stores a:x:1 (child b:y:2) and b:y:2, and handling
        /// a:x:1 later finds it known with the project as caller, so IsDirect becomes true.
        /// </summary>
        private static void AddOrUpdateModuleAndOrCaller(bool isDirect,
            ResolvedDependencyV1 moduleResolvedDependency,
            ResolvedDependencyV1 callerResolvedDependency, string moduleString, string callerString,
            IDictionary<string, ResolvedDependencyV1> flatDependencies)
        {
            if (flatDependencies.TryGetValue(moduleString, out var moduleDependency))
            {
                if (flatDependencies.TryGetValue(callerString, out var parentDependency))
                {
                    // The Contains check keeps a caller that reaches this module from several
                    // report files from listing the same child twice.
                    if (!parentDependency.Children.Contains(moduleDependency.Id))
                    {
                        parentDependency.AddChild(moduleDependency.Id);
                    }
                }
                else
                {
                    if (!isDirect)
                    {
                        callerResolvedDependency.AddChild(moduleDependency.Id);
                        flatDependencies.Add(callerString, callerResolvedDependency);
                    }
                    else
                    {
                        moduleDependency.IsDirect = true;
                    }
                }
            }
            else
            {
                if (!isDirect)
                {
                    if (!flatDependencies.TryGetValue(callerString, out var parentDependency))
                    {
                        callerResolvedDependency.AddChild(moduleResolvedDependency.Id);
                        flatDependencies.Add(callerString, callerResolvedDependency);
                    }
                    else
                    {
                        parentDependency.AddChild(moduleResolvedDependency.Id);
                    }
                }

                flatDependencies.Add(moduleString, moduleResolvedDependency);
            }
        }
        
        /// <summary>
        /// For each non-evicted revision, callers that match the project only mark the node as a
        /// root. Every other caller becomes or updates a parent node that records this module as a
        /// ChildDependencyId, and its key is remembered. The revision's own node is then created or
        /// updated, and each remembered parent's child-key list gets that node's key once.
        /// </summary>
        private static void ResolveDependency(
            IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
            IDictionary<string, List<string>> children,
            ModuleIvyReport dependency, string projectOrganisation, string projectRevision, string projectName)
        {
            var dependencyOrganisation = dependency.Organisation;
            var dependencyName = dependency.Name;
            
            foreach (var currentRevision in dependency.Revisions)
            {
                var dependencyVersion = currentRevision.Name;
                if (currentRevision.Evicted != null)
                {
                    continue;
                }
                
                var isRootDependency = false;
                var parentList = new List<string>();
                // ChildDependencyId takes "organisation:name" and the version separately, unlike
                // the "organisation:name:version" node keys.
                var childDependencyId = new ChildDependencyId(GetDependencyName(dependencyOrganisation, dependencyName), dependencyVersion);

                foreach (var parentDependency in currentRevision.Callers)
                {
                    if (ParentIsProjectInfo(parentDependency, projectOrganisation, projectRevision, projectName))
                    {
                        isRootDependency = true;
                        continue;
                    }
                    
                    var parentNodeKey = ProcessParentDependency(resolvedDependencies, children, parentDependency, childDependencyId);
                    parentList.Add(parentNodeKey);
                }

                // Even a revision with no callers gets a node here. An existing node keeps its
                // NodeId and becomes direct if any of this revision's callers was the project.
                var currentNodeKey = ProcessDependency(resolvedDependencies, children, dependencyOrganisation, dependencyVersion, dependencyName, isRootDependency);
                foreach (var parentKey in parentList)
                {
                    // children[parentKey] exists because every key ProcessParentDependency returns
                    // got its list, either in that call or when the node was first created.
                    if (!children[parentKey].Contains(currentNodeKey))
                        children[parentKey].Add(currentNodeKey);
                }
            }
        }

        /// <summary>
        /// Caller nodes are created as indirect. ProcessDependency may later raise IsDirect when
        /// the same key appears as a module whose caller is the project.
        /// </summary>
        private static string ProcessParentDependency(
            IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
            IDictionary<string, List<string>> children,
            CallerIvyReport dependency, ChildDependencyId child)
        {
            var dependencyName = dependency.Name;
            var dependencyVersion = dependency.CallerRevision;
            var dependencyOrganisation = dependency.Organisation;
            var moduleKey = GetModuleKey(dependencyOrganisation, dependencyName, dependencyVersion);
            var nodeId = GetNodeId(resolvedDependencies, moduleKey);

            // A caller that is already known gets the child added only when it is not yet listed.
            if (resolvedDependencies.TryGetValue(moduleKey, out var resolvedDependency))
            {
                if (!resolvedDependency.Children.Contains(child))
                    resolvedDependency.Children.Add(child);
                return moduleKey;
            }
            
            resolvedDependency = CreateResolvedDependency(nodeId, dependencyOrganisation, dependencyName, dependencyVersion, false);
            // The key goes into both maps together, keeping the rule that every node has a
            // child-key list.
            resolvedDependencies.TryAdd(moduleKey, resolvedDependency);
            children.TryAdd(moduleKey, new List<string>());
            resolvedDependency.Children.Add(child);
            return moduleKey;
        }
        
        private static string ProcessDependency(
            IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
            IDictionary<string, List<string>> children,
            string dependencyOrganisation, string dependencyVersion, string dependencyName, bool isDirect)
        {
            var moduleKey = GetModuleKey(dependencyOrganisation, dependencyName, dependencyVersion);
            var nodeId = GetNodeId(resolvedDependencies, moduleKey);

            if (resolvedDependencies.TryGetValue(moduleKey, out var resolvedDependency))
            {
                // The OR keeps a node direct once any report has marked it so; a later indirect
                // sighting cannot clear it.
                resolvedDependency.IsDirect |= isDirect;
                return moduleKey;
            }
            
            resolvedDependency = CreateResolvedDependency(nodeId, dependencyOrganisation, dependencyName, dependencyVersion, isDirect);
            resolvedDependencies.TryAdd(moduleKey, resolvedDependency);
            children.TryAdd(moduleKey, new List<string>());
            return moduleKey;
        }

        private static string GetModuleKey(string org, string name, string ver) => org + ":" + name + ":" + ver;
        private static string GetDependencyName(string org, string name) => org + ":" + name;
        private static ResolvedDependencyV2 CreateResolvedDependency(Guid nodeId, string org, string name, string ver, bool isDirect) =>
            ResolvedDependencyCreatorV2.CreateIvy(nodeId, org, name, ver, isDirect);

        /// <summary>
        /// An existing node keeps its NodeId, so every reference to a key shares one id; only a new
        /// key gets a fresh Guid.
        /// </summary>
        private static Guid GetNodeId(IDictionary<string, ResolvedDependencyV2> resolvedDependencies, string key)
        {
            resolvedDependencies.TryGetValue(key, out var current);
            return current?.Id.NodeId ?? Guid.NewGuid();
        }

        /// <summary>
        /// All three fields must match, and string.Equals compares ordinally, so names differing
        /// only in case are different modules.
        /// </summary>
        private static bool ParentIsProjectInfo(CallerIvyReport parentDependency,
            string projectOrganisation, string projectRevision, string projectName)
        {
            var dependencyName = parentDependency.Name;
            var dependencyVersion = parentDependency.CallerRevision;
            var dependencyOrganisation = parentDependency.Organisation;
            return projectName.Equals(dependencyName) && projectRevision.Equals(dependencyVersion) &&
                   projectOrganisation.Equals(dependencyOrganisation);
        }
    }
}
