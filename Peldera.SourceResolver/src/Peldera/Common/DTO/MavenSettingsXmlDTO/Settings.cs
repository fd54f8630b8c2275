/*
 * Maps a Maven settings.xml document onto plain classes for XmlSerializer, starting at the
 * settings root and going down through containers such as proxies, profiles and mirrors. Each
 * wrapper element has its own class whose property binds the child element name. For example,
 * settings/profiles/profile/repositories/repository is reached through Profiles, Profile,
 * Repositories and Repository. Leaf values stay strings, so numbers and flags are left for the
 * user of the object to convert.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

#pragma warning disable 1591
namespace Peldera.Common.DTO.MavenSettingsXmlDTO
{
    /// <summary>
    /// Elements must use the settings namespace, or deserialization leaves the properties null.
    /// </summary>
    [XmlRoot(ElementName = "settings", Namespace = "http://maven.apache.org/SETTINGS/1.0.0")]
    public sealed class Settings
    {
        [XmlElement(ElementName = "localRepository")]
        public string LocalRepository { get; set; }

        [XmlElement(ElementName = "interactiveMode")]
        public string InteractiveMode { get; set; }

        /// <summary>
        /// Kept as raw text such as "true" or "false". Nothing here turns it into a bool.
        /// </summary>
        [XmlElement(ElementName = "offline")]
        public string Offline { get; set; }

        [XmlElement(ElementName = "pluginGroups")]
        public PluginGroups PluginGroups { get; set; }

        [XmlElement(ElementName = "proxies")]
        public Proxies Proxies { get; set; }

        [XmlElement(ElementName = "servers")]
        public Servers Servers { get; set; }

        [XmlElement(ElementName = "mirrors")]
        public Mirrors Mirrors { get; set; }

        [XmlElement(ElementName = "profiles")]
        public Profiles Profiles { get; set; }

        [XmlElement(ElementName = "activeProfiles")]
        public ActiveProfiles ActiveProfiles { get; set; }
    }

    public sealed class PluginGroups
    {
        /// <summary>
        /// Binds a single pluginGroup value, unlike list-typed properties such as Proxies.Proxy.
        /// </summary>
        [XmlElement(ElementName = "pluginGroup")]
        public string PluginGroup { get; set; }
    }

    /// <summary>
    /// Element lists such as this one keep every repeated entry, while single-valued properties
    /// like Server keep only one.
    /// </summary>
    public sealed class Proxies
    {
        [XmlElement(ElementName = "proxy")]
        public List<Proxy> Proxy { get; set; }
    }

    /// <summary>
    /// Only a single server entry is bound here.
    /// </summary>
    public sealed class Servers
    {
        [XmlElement(ElementName = "server")]
        public Server Server { get; set; }
    }

    public sealed class Mirrors
    {
        /// <summary>
        /// Only one mirror element is bound here.
        /// </summary>
        [XmlElement(ElementName = "mirror")]
        public Mirror Mirror { get; set; }
    }

    public sealed class Activation
    {
        [XmlElement(ElementName = "jdk")]
        public string Jdk { get; set; }

        /// <summary>
        /// A single activation property, held as a name and value pair.
        /// </summary>
        [XmlElement(ElementName = "property")]
        public Property Property { get; set; }

        [XmlElement(ElementName = "activeByDefault")]
        public string ActiveByDefault { get; set; }
    }

    public sealed class Repositories
    {
        /// <summary>
        /// One Repository per repository element inside the profile.
        /// </summary>
        [XmlElement(ElementName = "repository")]
        public List<Repository> Repository { get; set; }
    }
    public sealed class Profile
    {
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "activation")]
        public Activation Activation { get; set; }

        [XmlElement(ElementName = "repositories")]
        public Repositories Repositories { get; set; }

        [XmlElement(ElementName = "properties")]
        public Properties Properties { get; set; }

        [XmlElement(ElementName = "pluginRepositories")]
        public PluginRepositories PluginRepositories { get; set; }
    }

    /// <summary>
    /// Only tomcatPath is mapped, so other property elements are dropped.
    /// </summary>
    public sealed class Properties
    {
        [XmlElement(ElementName = "tomcatPath")]
        public string TomcatPath { get; set; }
    }

    public sealed class Snapshots
    {
        /// <summary>
        /// The snapshot flag stays as text, for example "true".
        /// </summary>
        [XmlElement(ElementName = "enabled")]
        public string Enabled { get; set; }
    }

    public sealed class PluginRepositories
    {
        [XmlElement(ElementName = "pluginRepository")]
        public List<PluginRepository> PluginRepository { get; set; }
    }

    public sealed class Profiles
    {
        [XmlElement(ElementName = "profile")]
        public List<Profile> Profile { get; set; }
    }

    public sealed class ActiveProfiles
    {
        /// <summary>
        /// Each activeProfile element adds its text as one entry, in document order.
        /// </summary>
        [XmlElement(ElementName = "activeProfile")]
        public List<string> ActiveProfile { get; set; }
    }

    public sealed class Proxy
    {
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "active")]
        public string Active { get; set; }

        [XmlElement(ElementName = "protocol")]
        public string Protocol { get; set; }

        [XmlElement(ElementName = "host")]
        public string Host { get; set; }

        /// <summary>
        /// The port is text, so a value like "8080" has to be parsed by whoever uses it.
        /// </summary>
        [XmlElement(ElementName = "port")]
        public string Port { get; set; }

        [XmlElement(ElementName = "username")]
        public string Username { get; set; }

        /// <summary>
        /// Holds the password exactly as it is written in the file.
        /// </summary>
        [XmlElement(ElementName = "password")]
        public string Password { get; set; }

        /// <summary>
        /// The whole nonProxyHosts value is kept as one string and is not split into hosts.
        /// </summary>
        [XmlElement(ElementName = "nonProxyHosts")]
        public string NonProxyHosts { get; set; }
    }

    public sealed class Server
    {
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "username")]
        public string Username { get; set; }

        [XmlElement(ElementName = "password")]
        public string Password { get; set; }
    }

    public sealed class Mirror
    {
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "url")]
        public string Url { get; set; }

        [XmlElement(ElementName = "mirrorOf")]
        public string MirrorOf { get; set; }
    }

    public sealed class Property
    {
        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "value")]
        public string Value { get; set; }
    }

    public sealed class Repository
    {
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Repository and PluginRepository share the Snapshots type for their snapshot settings.
        /// </summary>
        [XmlElement(ElementName = "snapshots")]
        public Snapshots Snapshots { get; set; }
    }

    public sealed class PluginRepository
    {
        [XmlElement(ElementName = "id")]
        public string Id { get; set; }

        [XmlElement(ElementName = "name")]
        public string Name { get; set; }

        [XmlElement(ElementName = "url")]
        public string Url { get; set; }

        [XmlElement(ElementName = "snapshots")]
        public Snapshots Snapshots { get; set; }
    }
}
#pragma warning restore 1591
