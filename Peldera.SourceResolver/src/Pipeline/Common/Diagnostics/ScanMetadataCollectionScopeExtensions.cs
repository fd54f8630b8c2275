/*
 * Keeps diagnostics scopes in the scan context under two keys. One key holds the root scope set at
 * initialization. The other holds the current scope, which moves to a new child when
 * CreateNewNestedScope runs and back to the parent when that child is disposed.
 * InitializeDiagnosticsScope must run first, because CreateNewNestedScope requires the
 * current-scope entry to exist already. Children are wrapped in ScopeDecorator, whose Dispose
 * restores the parent as current.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Pipeline.Common.Diagnostics
{
    public static class ScanMetadataCollectionScopeExtensions
    {
        /// <summary>
        /// The root key is only written through GetOrAdd, so nesting never changes it.
        /// </summary>
        private static readonly string ScanMetadataCollectionScopeKey = $"{nameof(IScanMetadataCollectionScope)}_INSTANCE";
        /// <summary>
        /// The current-scope key is rewritten on every nested scope creation and disposal.
        /// </summary>
        private static readonly string CurrentScopeKey = $"{nameof(IScanMetadataCollectionScope)}_CURRENT_SCOPE";

        /// <summary>
        /// Both writes use GetOrAdd, so a repeated call on the same context keeps the scopes
        /// already stored.
        /// </summary>
        public static void InitializeDiagnosticsScope<TScope>(this IScanContext @this)
            where TScope : IScanMetadataCollectionScope, new()
        {
            var scanMetadataCollectionScope = new TScope();

            @this.GetOrAddContextValue(ScanMetadataCollectionScopeKey,
                () => new PipelineContextValue<IScanMetadataCollectionScope>(scanMetadataCollectionScope));

            // The same instance goes under both keys, so the current scope starts out equal to the
            // root.
            @this.GetOrAddContextValue(CurrentScopeKey,
                () => new PipelineContextValue<IScanMetadataCollectionScope>(scanMetadataCollectionScope));
        }

        public static IScanMetadataCollectionScope GetRootDiagnosticsScope(this IScanContext @this) =>
            @this.GetContextValue<IScanMetadataCollectionScope>(ScanMetadataCollectionScopeKey);

        /// <summary>
        /// The child comes from the current scope's StartNewScope and is wrapped with that scope as
        /// its parent. It then becomes current and is returned. For example, with root R, creating
        /// "a" makes A current with parent R, and creating "b" then makes B current with parent A.
        /// Without prior initialization the add factory runs and throws InvalidOperationException.
        /// </summary>
        public static IScanMetadataCollectionScope CreateNewNestedScope(this IScanContext context, string scopeName) =>
            context.AddOrUpdateContextValue<PipelineContextValue<IScanMetadataCollectionScope>>(
                    CurrentScopeKey,
                    // no point adding the current scope if it doesn't exist, it should already exist
                    () => throw new InvalidOperationException(),
                    current => new PipelineContextValue<IScanMetadataCollectionScope>(
                        new ScopeDecorator(
                            scanMetadataCollectionScopeImplementation: current.Value.StartNewScope(scopeName),
                            parent: current.Value,
                            context))
                )
                .Value;

        /// <summary>
        /// Returns the root until a nested scope has been created, and after that the innermost
        /// scope not yet disposed.
        /// </summary>
        public static IScanMetadataCollectionScope GetCurrentDiagnosticsScope(this IScanContext context) =>
            context.GetContextValue<IScanMetadataCollectionScope>(CurrentScopeKey);

        /// <summary>
        /// Forwards every member to the wrapped scope; only Dispose adds the step of moving the
        /// current-scope entry back to the parent.
        /// </summary>
        private sealed class ScopeDecorator : IScanMetadataCollectionScope
        {
            private readonly IScanMetadataCollectionScope _scanMetadataCollectionScopeImplementation;
            /// <summary>
            /// The scope that was current when this one was created.
            /// </summary>
            private readonly IScanMetadataCollectionScope _parent;
            private readonly IScanContext _context;

            public ScopeDecorator(IScanMetadataCollectionScope scanMetadataCollectionScopeImplementation,
                IScanMetadataCollectionScope parent,
                IScanContext context)
            {
                _scanMetadataCollectionScopeImplementation = scanMetadataCollectionScopeImplementation;
                _parent = parent;
                _context = context;
            }

            /// <summary>
            /// Current is set to this scope's parent no matter which scope is current at the time.
            /// Nested scopes are therefore expected to be disposed innermost first: with R, A and
            /// B, disposing B makes A current again, and disposing A then makes R current.
            /// </summary>
            public void Dispose()
            {
                // restore the current scope on each scope close
                _scanMetadataCollectionScopeImplementation.Dispose();

                // The add factory also writes the parent, so the entry is restored even if the key
                // is absent.
                _context.AddOrUpdateContextValue(
                    CurrentScopeKey,
                    () => new PipelineContextValue<IScanMetadataCollectionScope>(_parent), 
                    _ => new PipelineContextValue<IScanMetadataCollectionScope>(_parent));
            }

            public string ScopeName => _scanMetadataCollectionScopeImplementation.ScopeName;

            public IReadOnlyDictionary<string, object> CollectedValues => _scanMetadataCollectionScopeImplementation.CollectedValues;

            public IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes => _scanMetadataCollectionScopeImplementation.ChildScopes;

            /// <summary>
            /// A child started this way is neither decorated nor made current in the context.
            /// </summary>
            public IScanMetadataCollectionScope StartNewScope(string name) => _scanMetadataCollectionScopeImplementation.StartNewScope(name);

            public bool AddDiagnosticStringValue(string itemKey, object item) => _scanMetadataCollectionScopeImplementation.AddDiagnosticStringValue(itemKey, item);

            public bool AddDiagnosticBoolValue(string itemKey, bool item) => _scanMetadataCollectionScopeImplementation.AddDiagnosticBoolValue(itemKey, item);

            public bool AddDiagnosticNumericValue(string itemKey, double item) => _scanMetadataCollectionScopeImplementation.AddDiagnosticNumericValue(itemKey, item);

            public Dictionary<string, object> GetCollectedMetadata() => _scanMetadataCollectionScopeImplementation.GetCollectedMetadata();
        }
    }
}
