/*
 * XmlSerializer model of an Ivy resolution report. The ivy-report root holds the module's own info
 * and a dependencies list; each module in that list carries its resolved revisions, and each
 * revision nests its licenses and callers. Element and attribute names are bound through the
 * attributes, so property names can differ from the XML, e.g. conf maps to Configuration.
 */
using System.Xml.Serialization;

namespace Peldera.SourceResolver
{
    [XmlRoot(ElementName = "ivy-report")]
    public sealed class IvyReportFile
    {
        [XmlElement(ElementName = "info")]
        public InfoIvyReport Info { get; set; }

        [XmlElement(ElementName = "dependencies")]
        public DependenciesIvyReport Dependencies { get; set; }
    }

    public sealed class InfoIvyReport
    {
        [XmlAttribute(AttributeName = "organisation")]
        public string Organisation { get; set; }

        [XmlAttribute(AttributeName = "module")]
        public string Module { get; set; }

        [XmlAttribute(AttributeName = "revision")]
        public string Revision { get; set; }
    }

    public sealed class DependenciesIvyReport
    {
        [XmlElement(ElementName = "module")]
        public ModuleIvyReport[] Modules { get; set; }
    }

    public sealed class ModuleIvyReport
    {
        [XmlAttribute(AttributeName = "organisation")]
        public string Organisation { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "revision")]
        public RevisionIvyReport[] Revisions { get; set; }
    }

    /// <summary>
    /// All revision attributes, evicted and position included, are kept as raw strings, and any
    /// meaning is left to the code that reads them.
    /// </summary>
    public sealed class RevisionIvyReport
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "evicted")]
        public string Evicted { get; set; }

        [XmlAttribute(AttributeName = "conf")]
        public string Configuration { get; set; }

        [XmlAttribute(AttributeName = "position")]
        public string Position { get; set; }

        [XmlElement(ElementName = "license")]
        public LicenseIvyReport[] Licenses { get; set; }

        [XmlElement(ElementName = "caller")]
        public CallerIvyReport[] Callers { get; set; }
    }

    public sealed class LicenseIvyReport
    {
        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// Each caller names a module that depends on this revision, with that module's revision in
    /// callerrev and its configuration in conf.
    /// </summary>
    public sealed class CallerIvyReport
    {
        [XmlAttribute(AttributeName = "organisation")]
        public string Organisation { get; set; }

        [XmlAttribute(AttributeName = "name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "conf")]
        public string Configuration { get; set; }

        [XmlAttribute(AttributeName = "callerrev")]
        public string CallerRevision { get; set; }
    }
}
