/*
 * Models one package in a Swift package report by name, url, version and path. Its dependencies
 * are nested instances of the same type, so a report forms a tree. IsDirect is a separate flag
 * with no DataMember name.
 */
using System.Runtime.Serialization;


namespace Peldera.SourceResolver
{
    public sealed class SwiftPmReportFile
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "dependencies")]
        public SwiftPmReportFile[] Dependencies { get; set; }

        public bool IsDirect { get; set; }

    }
}
