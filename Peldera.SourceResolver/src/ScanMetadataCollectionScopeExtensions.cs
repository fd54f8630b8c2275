using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Contains extension methods for the <see cref="ScanMetadataCollectionScope"/>
    /// </summary>
    public static class ScanMetadataCollectionScopeExtensions
    {
        /// <summary>
        /// The store in InitializeDiagnosticsScope and the lookup in GetRootDiagnosticsScope must
        /// use this same key, or the root scope cannot be found again.
        /// </summary>
        private static readonly string ScanMetadataCollectionScopeKey = "ScanMetadataCollectionScope_INSTANCE";

        /// <summary>
        /// Initializes a new <see cref="ScanMetadataCollectionScope"/> for the current <see cref="IScanContext"/>
        /// </summary>
        /// <param name="this">The <see cref="IScanContext"/> to make to start a new <see cref="ScanMetadataCollectionScope"/> for</param>
        /// <typeparam name="T">The type of extended context</typeparam>
        /// <returns>A new <see cref="ScanMetadataCollectionScope"/></returns>
        public static ScanMetadataCollectionScope InitializeDiagnosticsScope<T>(this T @this)
            where T : IScanContext
        {
            var initialScope = new ScanMetadataCollectionScope("Main", null, null);
            // GetOrAdd keeps any scope already stored under the key, so on a second call the scope
            // returned here is not the one stored on the context, and later nested scopes attach
            // to the first scope.
            @this.GetOrAddContextValue(ScanMetadataCollectionScopeKey, () => new PipelineContextValue<ScanMetadataCollectionScope>(initialScope));
            return initialScope;
        }

        /// <summary>
        /// Gets the root <see cref="ScanMetadataCollectionScope"/> created using <see cref="InitializeDiagnosticsScope{T}"/>
        /// </summary>
        /// <param name="this">The <see cref="IScanContext"/> that this scope belongs to</param>
        /// <typeparam name="T">The type of extended context </typeparam>
        /// <returns>The root <see cref="ScanMetadataCollectionScope"/></returns>
        public static ScanMetadataCollectionScope GetRootDiagnosticsScope<T>(this T @this)
            where T : IScanContext
        {
            return @this.GetContextValue<ScanMetadataCollectionScope>(ScanMetadataCollectionScopeKey);
        }

        /// <summary>
        /// Starts a new <see cref="ScanMetadataCollectionScope"/> that is nested within the root <see cref="ScanMetadataCollectionScope"/>
        /// </summary>
        /// <remarks>Usually called during stages of a scan when they need to create a new scope</remarks>
        /// <param name="this">The <see cref="IScanContext"/> to create the new diagnostics scope in</param>
        /// <param name="name">The name of the new scope</param>
        /// <typeparam name="T">The type of extended context </typeparam>
        /// <returns>A new <see cref="ScanMetadataCollectionScope"/> that is nested within the root scope</returns>
        public static ScanMetadataCollectionScope StartNestedDiagnosticsScope<T>(this T @this, string name)
            where T : IScanContext
        {
            // InitializeDiagnosticsScope must have run on this context first, because nested
            // scopes always hang from the stored root scope, not from any scope opened by an
            // earlier stage.
            return @this.GetRootDiagnosticsScope().StartNewScope(name);
        }
    }
}
