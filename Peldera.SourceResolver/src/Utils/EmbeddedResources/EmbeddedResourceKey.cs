/*
 * Identifies an embedded resource by its name and a type, where the type's namespace and assembly
 * locate the resource; the generic subclass fixes that type at compile time.
 */
using System;
using System.Reflection;

namespace Peldera.SourceResolver.Utils.EmbeddedResources
{
    public class EmbeddedResourceKey
    {
        // Converting to full .NET Path-model for resource keys:
        // assembly + resource-namespace (agnostic) + resource-name

        public string ResourceName { get; }

        public Type ResourceNamespaceType { get; }

        /// <summary>
        /// Derived from the type on each read, so a key never holds a separate assembly reference.
        /// </summary>
        public Assembly ResourceAssembly => ResourceNamespaceType.Assembly;

        /// <summary>
        /// Protected, so keys are created only through the generic subclass or Create.
        /// </summary>
        protected EmbeddedResourceKey(string resourceName, Type resourceNamespaceType)
        {
            ResourceName = resourceName;
            ResourceNamespaceType = resourceNamespaceType;
        }

        /// <summary>
        /// The key of a resource that lies in the namespace of the provider type.
        /// </summary>
        public static EmbeddedResourceKey<TNamespaceProvider> Create<TNamespaceProvider>(string resourceName) =>
            new EmbeddedResourceKey<TNamespaceProvider>(resourceName);
    }

    public sealed class EmbeddedResourceKey<TNamespaceProvider>
        : EmbeddedResourceKey
    {
        /// <summary>
        /// Passes the type argument as the namespace type, so Create&lt;T&gt;("data.json") looks up
        /// data.json in T's namespace inside T's assembly.
        /// </summary>
        public EmbeddedResourceKey(string resourceName)
            : base(resourceName, typeof(TNamespaceProvider))
        {
        }
    }
}
