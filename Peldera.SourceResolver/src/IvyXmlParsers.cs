/*
 * Classes mapped by XmlSerializer onto an Ivy resolution report, plus their conversion into
 * SbtResolvedDependency objects. IvyReport.ToResolvedDependenciesTree turns each module under the
 * dependencies element into one resolved dependency. It passes the report's own organisation,
 * module and revision as the root parent id. Each module lists its parents from its revision's
 * caller elements and is marked direct when one of them equals that root id. The result is a flat
 * list with parent links rather than a nested tree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Peldera.SourceResolver
{


    [XmlRoot("ivy-report")]
    public sealed class IvyReport
    {
        [XmlElement("info")]
        public IvyReportInfo ReportInfo { get; set; }

        [XmlElement("dependencies")]
        public IvyDependency IvyDependency { get; set; }

        /// <summary>
        /// Example: info organisation "com.example", module "app", revision "1.0" gives the root
        /// id, and a module with a caller of com.example, app, callerrev 1.0 comes out direct.
        /// </summary>
        public IReadOnlyCollection<SbtResolvedDependency> ToResolvedDependenciesTree()
        {
            return IvyDependency
                .IvyDependencyModules
                .Select(c => c.ToResolvedDependency(ResolvedDependencyCreator.CreateSbtParentId(ReportInfo.Organization, ReportInfo.Name, ReportInfo.Version)))
                .ToList();
        }
    }

    public sealed class IvyReportInfo
    {
        [XmlAttribute("organisation")]
        public string Organization { get; set; }

        [XmlAttribute("module")]
        public string Name { get; set; }

        [XmlAttribute("revision")]
        public string Version { get; set; }
    }

    public sealed class IvyDependency
    {
        /// <summary>
        /// XmlElement on a list maps repeated module elements that sit directly under dependencies,
        /// with no wrapper element.
        /// </summary>
        [XmlElement("module")]
        public List<IvyDependencyModule> IvyDependencyModules { get; set; }
    }

    public sealed class IvyDependencyModule
    {
        [XmlElement("revision")]
        public IvyDependencyModuleRevision IvyDependencyModuleRevision { get; set; }

        [XmlAttribute("organisation")]
        public string Organization { get; set; }

        [XmlAttribute("name")]
        public string Name { get; set; }

        public SbtResolvedDependency ToResolvedDependency(ResolvedDependencyId parent)
        {
            // Substring tests: conf "test" gives true, while "compile" or "runtime(default)" gives
            // false. The revision element and its conf attribute are dereferenced without null
            // checks, so both are required.
            bool isSbtKnownDependency = !IvyDependencyModuleRevision.Configuration.Contains("compile") && !IvyDependencyModuleRevision.Configuration.Contains("runtime");
            // Takes the first artifact whose ext is exactly "jar". The path is null when there is
            // no artifacts element or no jar artifact.
            var artifact = IvyDependencyModuleRevision.Artifacts?.Artifacts?.FirstOrDefault(c => c.Extension == "jar");
            var dependency = ResolvedDependencyCreator.CreateSbt(Organization, Name, IvyDependencyModuleRevision.Name, isSbtKnownDependency, artifact?.Path);

            var dependencies = IvyDependencyModuleRevision.Parents
                .Select(c => ResolvedDependencyCreator.CreateSbtParentId(c.Organization, c.Name, c.Version))
                .ToArray();

            // Direct means one of the module's callers is the report's own module at its own
            // revision.
            dependency.IsDirect = dependencies.Any(c => c.Equals(parent));

            return new SbtResolvedDependency(dependency, dependencies);
        }
    }
    public sealed class IvyDependencyModuleRevision
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("status")]
        public string Status { get; set; }

        [XmlAttribute("conf")]
        public string Configuration { get; set; }

        /// <summary>
        /// Each caller element names a module that pulled this one in.
        /// </summary>
        [XmlElement("caller")]
        public List<IvyDependencyModuleParent> Parents { get; set; }

        [XmlElement("artifacts")]
        public IvyDependencyModuleArtifacts Artifacts { get; set; }
    }

    public sealed class IvyDependencyModuleParent
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("organisation")]
        public string Organization { get; set; }

        [XmlAttribute("status")]
        public string Status { get; set; }

        [XmlAttribute("conf")]
        public string Configuration { get; set; }

        /// <summary>
        /// callerrev is the caller's revision and becomes the version in the parent id.
        /// </summary>
        [XmlAttribute("callerrev")]
        public string Version { get; set; }
    }


    public sealed class IvyDependencyModuleArtifacts
    {
        [XmlElement("artifact")]
        public List<IvyDependencyModuleArtifact> Artifacts { get; set; }
    }

    public sealed class IvyDependencyModuleArtifact
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("ext")]
        public string Extension { get; set; }

        /// <summary>
        /// location is the artifact's file path, passed to CreateSbt.
        /// </summary>
        [XmlAttribute("location")]
        public string Path { get; set; }
    }
}
