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

        public Assembly ResourceAssembly => ResourceNamespaceType.Assembly;

        protected EmbeddedResourceKey(string resourceName, Type resourceNamespaceType)
        {
            ResourceName = resourceName;
            ResourceNamespaceType = resourceNamespaceType;
        }
    }

    public sealed class EmbeddedResourceKey<TNamespaceProvider>
        : EmbeddedResourceKey
    {
        public EmbeddedResourceKey(string resourceName)
            : base(resourceName, typeof(TNamespaceProvider))
        {
        }
    }
}
