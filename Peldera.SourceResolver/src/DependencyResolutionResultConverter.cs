/*
 * Deserializes the abstract result type into V1 or V2, and offers helpers that hide which of the
 * two a caller holds. ReadJson loads the JSON into a JObject and picks V2 only when a
 * DependenciesPath key is present, matched case-insensitively; anything else becomes V1, and the
 * chosen class then parses that same JObject. Writing is left to Newtonsoft's default
 * serialization. The extension methods branch on the runtime type and treat every result that
 * isn't V2 as V1.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Peldera.SourceResolver
{
    public sealed class DependencyResolutionResultConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DependencyResolutionResult);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jObject = JObject.Load(reader);

            // Presence alone decides: even a null DependenciesPath value selects V2.
            if (jObject.GetValue(nameof(DependencyResolutionResultV2.DependenciesPath), StringComparison.OrdinalIgnoreCase) != null)
            {
                return new DependencyResolutionResultV2(jObject);
            }

            return new DependencyResolutionResultV1(jObject);
        }

        /// <summary>
        /// With CanWrite false, Newtonsoft serializes results through its default contract, so
        /// WriteJson is not reached.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    public static class DependencyResolutionResultExtensions
    {
        public static int GetDependenciesCount(this DependencyResolutionResult dependencyResolutionResult)
        {
            if (dependencyResolutionResult is DependencyResolutionResultV2 resultV2)
            {
                return resultV2.Dependencies.Count;
            }

            // The cast throws InvalidCastException for a result that is neither V2 nor V1, and a
            // null result fails with NullReferenceException.
            return ((DependencyResolutionResultV1)dependencyResolutionResult).Dependencies.Count;
        }

        public static System.Collections.Generic.ICollection<ResolvedDependency> GetDependencies(this DependencyResolutionResult dependencyResolutionResult)
        {
            if (dependencyResolutionResult is DependencyResolutionResultV2 resultV2)
            {
                // Builds a new list, so adding to it or removing from it leaves the result's own
                // Dependencies unchanged.
                return resultV2.Dependencies.Cast<ResolvedDependency>().ToList();
            }

            return ((DependencyResolutionResultV1)dependencyResolutionResult).Dependencies.Cast<ResolvedDependency>().ToList();
        }

        public static void RemoveAllDependencies(this DependencyResolutionResult dependencyResolutionResult, Predicate<ResolvedDependency> match)
        {
            if (dependencyResolutionResult is DependencyResolutionResultV2 resultV2)
            {
                // Unlike GetDependencies, this edits the result's own list in place.
                resultV2.Dependencies.RemoveAll(dependency => match(dependency));
            }
            else
            {
                ((DependencyResolutionResultV1)dependencyResolutionResult).Dependencies
                    .RemoveAll(dependency => match(dependency));
            }
        }

        public static System.Collections.Generic.ICollection<ResolvedDependencyId> GetChildren(this ResolvedDependency resolvedDependency)
        {
            // Only V1 dependencies expose child ids; any other dependency type throws
            // NotSupportedException.
            if (resolvedDependency is ResolvedDependencyV1 resolvedDependencyV1)
            {
                return resolvedDependencyV1.Children;
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }
}
