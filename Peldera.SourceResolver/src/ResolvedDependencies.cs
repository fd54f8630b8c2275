/*
 * Defines the common shape of a resolved package dependency and its extra coordinate and URL data,
 * plus two groups of per-ecosystem factories that build V1 and V2 dependency objects. Each factory
 * forms the dependency name either from one package name or by joining two coordinates with a
 * colon, fills in the fields its ecosystem uses, and passes false for the rest. The V2 factories
 * all take a caller-supplied node Guid; among the V1 factories only CreateYarn does. Base equality
 * rests on the id alone.
 */
using System;
using System.Collections.Generic;
using Peldera.Infra;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver
{
    public abstract class ResolvedDependency
    {
        public ResolvedDependencyId Id { get; set; }

        public bool IsDirect { get; set; }

        public bool IsDevelopment { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ResolvingModuleType ResolvingModuleType { get; set; }

        /// <summary>
        /// Starts as an empty data object, so AdditionalData is non-null by default; the
        /// constructor keeps this default whenever it is given null.
        /// </summary>
        public ResolvedDependencyAdditionalData AdditionalData { get; set; } = new ResolvedDependencyAdditionalData();

        /// <summary>
        /// Starts empty, and the constructor adds to it rather than replacing it, so repeated
        /// framework names collapse into one entry.
        /// </summary>
        public HashSet<string> TargetFrameworks { get; set; } = new HashSet<string>();

        public bool IsPluginDependency { get; set; }

        public bool IsTestDependency { get; set; }

        /// <summary>
        /// This constructor will be used by Json Deserializer.
        /// </summary>
        [JsonConstructor]
        protected ResolvedDependency(ResolvedDependencyId id, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType,
            bool isPluginDependency, bool isTestDependency, ResolvedDependencyAdditionalData additionalData = null, IEnumerable<string> targetFrameworks = null)
        {
            // The id is checked before anything is assigned, because Equals, GetHashCode and
            // ToString all read Id.
            Ensure.NotNull(nameof(id), id);

            Id = id;
            IsDirect = isDirect;
            IsDevelopment = isDevelopment;
            ResolvingModuleType = resolvingModuleType;
            // A null argument keeps the empty default object from the initializer instead of
            // leaving AdditionalData null.
            AdditionalData = additionalData ?? AdditionalData;

            IsPluginDependency = isPluginDependency;
            IsTestDependency = isTestDependency;

            // A null or empty sequence leaves TargetFrameworks empty. Example: net6.0, net6.0,
            // netstandard2.0 gives a set of two entries.
            if (!targetFrameworks.IsNullOrEmpty())
            {
                foreach (string targetFramework in targetFrameworks)
                {
                    TargetFrameworks.Add(targetFramework);
                }
            }
        }

        /// <summary>
        /// Only the id decides equality; flags, module type, data and frameworks are ignored here.
        /// ResolvedDependencyV2 overrides this with a wider comparison.
        /// </summary>
        public override bool Equals(object obj) => obj is ResolvedDependency other && Id.Equals(other.Id);

        /// <summary>
        /// Hashes only Id, matching what Equals compares, so equal objects hash equal.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();

        public override string ToString() => Id.ToString();
    }

    /// <summary>
    /// Properties that are null are left out when this object is serialized, so npm data that holds
    /// only a URL writes just ResolvedUrl.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public sealed class ResolvedDependencyAdditionalData
    {
        public string ArtifactId { get; set; }

        public string GroupId { get; set; }

        public string ResolvedUrl { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is ResolvedDependencyAdditionalData other))
            {
                return false;
            }

            // Plain string comparison of all three fields, so two objects whose fields are all
            // null are equal, and Maven data never equals npm data because different fields are
            // set.
            return ResolvedUrl == other.ResolvedUrl && ArtifactId == other.ArtifactId && GroupId == other.GroupId;
        }

        /// <summary>
        /// Combines exactly the three fields Equals compares, so equal objects get equal hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(ArtifactId, GroupId, ResolvedUrl);
    }

    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreateGradle(string groupId, string artifactId, string version, bool isDirect, bool isDevelopment, bool isPluginDependency)
        {
            // Example: groupId org.example and artifactId lib give the name org.example:lib; both
            // parts are also kept separately in AdditionalData.
            var resolvedDependencyId = groupId + ":" + artifactId;
            var additionalData = new ResolvedDependencyAdditionalData() { ArtifactId = artifactId, GroupId = groupId };

            // Argument order after the module type is plugin flag, test flag, data; Gradle passes
            // its plugin flag through, while the test flag is always false.
            return new ResolvedDependencyV1(resolvedDependencyId, version, isDirect, isDevelopment,
                ResolvingModuleType.Gradle, isPluginDependency, false, additionalData);
        }

        public static ResolvedDependencyV1 CreateMaven(string groupId, string artifactId, string version, bool isDirect, bool isDevelopment)
        {
            var resolvedDependencyId = groupId + ":" + artifactId;
            var data = new ResolvedDependencyAdditionalData() { ArtifactId = artifactId, GroupId = groupId };

            // Maven passes false for both the plugin and the test flag.
            return new ResolvedDependencyV1(resolvedDependencyId, version, isDirect, isDevelopment,
                ResolvingModuleType.Maven, false, false, data);
        }

        public static ResolvedDependencyV1 CreateBower(string name, string version, bool isDirect)
        {
            // Bower always passes false for development and gives no additional data argument.
            return new ResolvedDependencyV1(name, version, isDirect, false,
                ResolvingModuleType.Bower, false, false);
        }

        public static ResolvedDependencyV1 CreateNpm(string name, string version, bool isDirect, bool isDevelopment, string resolvedUrl = null)
        {
            // A data object is built even when no URL is given, in which case it holds only nulls.
            var data = new ResolvedDependencyAdditionalData() { ResolvedUrl = resolvedUrl };
            return new ResolvedDependencyV1(name, version, isDirect, isDevelopment, ResolvingModuleType.Npm, false, false, data);
        }

        /// <summary>
        /// The parameters take isDevelopment before isDirect, but the call passes isDirect first,
        /// in the order the constructor expects.
        /// </summary>
        public static ResolvedDependencyV1 CreateYarn(Guid nodeId, string name, string version, bool isDevelopment, bool isDirect, string resolvedUrl = null)
        {
            var data = new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl };
            return new ResolvedDependencyV1(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Yarn, data);
        }

        public static ResolvedDependencyV1 CreateNuget(string name, string version, bool isDirect, IEnumerable<string> targetFrameworks)
        {
            // The two nulls fill the optional arguments that come before targetFrameworks, which
            // is passed positionally.
            return new ResolvedDependencyV1(name, version, isDirect, false, ResolvingModuleType.Nuget, false, false, null, null, targetFrameworks);
        }

        public static ResolvedDependencyV1 CreatePip(string name, string version, bool isDirect)
        {
            return new ResolvedDependencyV1(name, version, isDirect, false, ResolvingModuleType.Pip, false, false);
        }

        public static ResolvedDependencyV1 CreateComposer(string name, string version, bool isDirect, bool isDevelopment)
        {
            // Passes null data explicitly, unlike the factories that simply omit the argument.
            return new ResolvedDependencyV1(name, version, isDirect, isDevelopment, ResolvingModuleType.Composer, false, false, null);
        }

        public static ResolvedDependencyV1 CreateSbt(string organization, string name, string version, bool isDirect, bool isDevelopment)
        {
            // Example: organization com.acme and name util give the name com.acme:util.
            return new ResolvedDependencyV1(organization + ":" + name, version, isDirect,
                isDevelopment, ResolvingModuleType.Sbt, false, false);
        }

        public static ResolvedDependencyId CreateSbtParentId(string organization, string name, string version)
        {
            // Builds a whole dependency only to read its Id, with both flags false, so the
            // parent's name is formed the same way as in CreateSbt.
            var sbtParent = new ResolvedDependencyV1(organization + ":" + name, version, false,
                 false, ResolvingModuleType.Sbt, false, false);

            return sbtParent.Id;
        }

        public static ResolvedDependencyV1 CreateIvy(string organization, string name, string version, bool isDirect, bool isDevelopment = false)
        {
            // isDevelopment defaults to false when callers omit it.
            return new ResolvedDependencyV1(organization + ":" + name, version, isDirect,
                isDevelopment, ResolvingModuleType.Ivy, false, false);
        }
    }

    /// <summary>
    /// Every factory here takes the node Guid as its first parameter and passes it straight into
    /// the id, so the caller decides node identity.
    /// </summary>
    public static class ResolvedDependencyCreatorV2
    {
        public static ResolvedDependencyV2 CreateYarn(Guid nodeId, string name, string version, bool isDevelopment, bool isDirect, string resolvedUrl = null)
        {
            var data = new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl };
            // As in the V1 version, isDevelopment comes before isDirect in the parameters and is
            // swapped back for the constructor.
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Yarn, false, false, data);
        }

        public static ResolvedDependencyV2 CreateNuget(Guid nodeId, string name, string version, bool isDirect, IEnumerable<string> targetFrameworks)
        {
            // The named targetFrameworks argument skips additionalData and children, which stay
            // null; the base then keeps its empty data object.
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, false, ResolvingModuleType.Nuget, false, false, targetFrameworks: targetFrameworks);
        }

        public static ResolvedDependencyV2 CreateIvy(Guid nodeId, string organization, string name, string version, bool isDirect, bool isDevelopment = false)
        {
            // The explicit null data becomes the base's empty default object, so AdditionalData is
            // still non-null.
            return new ResolvedDependencyV2(nodeId, organization + ":" + name, version, isDirect,
                isDevelopment, ResolvingModuleType.Ivy, false, false, null);
        }

        public static ResolvedDependencyV2 CreateNpm(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment, string resolvedUrl = null)
        {
            var data = new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl };
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Npm, false, false, data);
        }

        public static ResolvedDependencyV2 CreateBower(Guid nodeId, string name, string version, bool isDirect)
        {
            // With no data argument the base's empty data object is kept.
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, false, ResolvingModuleType.Bower, false, false);
        }

        public static ResolvedDependencyV2 CreateMaven(Guid nodeId, string groupId, string artifactId, string version, bool isDirect, bool isDevelopment)
        {
            var resolvedDependencyId = groupId + ":" + artifactId;
            var data = new ResolvedDependencyAdditionalData { ArtifactId = artifactId, GroupId = groupId };

            return new ResolvedDependencyV2(nodeId, resolvedDependencyId, version, isDirect, isDevelopment,
                ResolvingModuleType.Maven, false, false, data);
        }

        public static ResolvedDependencyV2 CreateComposer(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Composer, false, false);
        }

        public static ResolvedDependencyV2 CreateSbt(Guid nodeId, string organization, string name, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependencyV2(nodeId, organization + ":" + name, version, isDirect,
                isDevelopment, ResolvingModuleType.Sbt, false, false);
        }

        public static ResolvedDependencyV2 CreatePip(Guid nodeId, string name, string version, bool isDirect)
        {
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, false, ResolvingModuleType.Pip, false, false);
        }

        /// <summary>
        /// artifactId and groupId come last here, artifactId first, yet the name is still built as
        /// groupId:artifactId.
        /// </summary>
        public static ResolvedDependencyV2 CreateGradle(Guid nodeId, string version, bool isDirect, bool isDevelopment, bool isPluginDependency, string artifactId, string groupId)
        {
            var resolvedDependencyId = groupId + ":" + artifactId;
            var additionalData = new ResolvedDependencyAdditionalData() { ArtifactId = artifactId, GroupId = groupId };

            return new ResolvedDependencyV2(nodeId, resolvedDependencyId, version, isDirect, isDevelopment,
                ResolvingModuleType.Gradle, isPluginDependency, false, additionalData);
        }

        public static ResolvedDependencyV2 CreateSwiftPm(Guid nodeId, string name, string version, bool isDevelopment, bool isDirect, string resolvedUrl = null)
        {
            var data = new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl };
            // Same swapped isDevelopment and isDirect order as CreateYarn, with the URL kept in
            // AdditionalData.
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.SwiftPm, false, false, data);
        }

        public static ResolvedDependencyV2 CreateCocoaPods(Guid nodeId, string name, string version, bool isDirect)
        {
            // CocoaPods always passes false for development.
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, false, ResolvingModuleType.CocoaPods, false, false);
        }

        public static ResolvedDependencyV2 CreateCarthage(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment)
        {
            // Carthage passes its development flag through and false for plugin and test.
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, isDevelopment, ResolvingModuleType.Carthage, false, false);
        }
    }
}
