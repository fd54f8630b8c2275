/*
 * Opens the stream of an embedded resource identified by a key.
 */
using System;
using System.IO;

namespace Peldera.SourceResolver.Utils.EmbeddedResources
{
    public static class EmbeddedResourceExtensions
    {
        public static Stream OpenResourceStream(this EmbeddedResourceKey @this)
        {
            // The Type overload scopes the name to that type's namespace, so the manifest name
            // searched for is the namespace followed by the resource name.
            var resourceStream = @this
                .ResourceAssembly
                .GetManifestResourceStream(@this.ResourceNamespaceType, @this.ResourceName);

            // A missing resource yields null from the lookup, which is turned into an
            // InvalidOperationException naming both the resource and the assembly.
            return resourceStream ?? throw new InvalidOperationException($"Cannot extract embedded resource {@this.ResourceName} from {@this.ResourceAssembly} assembly");
        }
    }
}
