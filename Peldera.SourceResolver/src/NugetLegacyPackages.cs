/*
 * XmlSerializer model of a packages.config file, where each package element becomes one entry
 * holding its id, version, target framework and development flag.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


namespace Peldera.SourceResolver
{
    [XmlRoot("packages")]
    public sealed class NugetLegacyPackages
    {
        [XmlElement("package")]
        public List<NugetLegacyPackage> Packages { get; set; } = new List<NugetLegacyPackage>();
    }

    public sealed class NugetLegacyPackage
    {
        [XmlAttribute("id")]
        public string Name { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("targetFramework")]
        public string TargetFramework { get; set; }

        /// <summary>
        /// A missing developmentDependency attribute leaves this false.
        /// </summary>
        [XmlAttribute("developmentDependency")]
        public bool IsDevelopment { get; set; }
    }
}
