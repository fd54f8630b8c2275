using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using MoreLinq.Experimental;
using Newtonsoft.Json;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Tree of named scopes that collect diagnostic values and timing; disposing a child pushes its
    /// values into the parent, prefixed with the child's name.
    /// </summary>
    public sealed class ScanMetadataCollectionScope : IScanMetadataCollectionScope, IDisposable
    {
        private const string MainScopeName = "Main";

        private readonly ConcurrentDictionary<string, object> _scanMetadataCollection;
        private readonly ConcurrentDictionary<string, IScanMetadataCollectionScope> _childScopes = new ConcurrentDictionary<string, IScanMetadataCollectionScope>();
        private Stopwatch _timer = new Stopwatch();        
        private ScanMetadataCollectionScope _parent;

        public ScanMetadataCollectionScope()
            : this(MainScopeName, null, null)
        {
        }

        [JsonConstructor]
        public ScanMetadataCollectionScope(string scopeName, IReadOnlyDictionary<string, object> collectedValues, IReadOnlyDictionary<string, IScanMetadataCollectionScope> childScopes)
        {
            ScopeName = scopeName;
            // Copies the given values so later changes to the source dictionary do not reach this
            // scope.
            _scanMetadataCollection = new ConcurrentDictionary<string, object>(collectedValues ?? Enumerable.Empty<KeyValuePair<string, object>>());

            if (childScopes != null)
            {
                foreach (var (key, value) in childScopes)
                {
                    // Children that are not ScanMetadataCollectionScope become null after the
                    // cast.
                    AttachChild(value as ScanMetadataCollectionScope);
                }
            }

            // The timer starts at construction, so scopeMilliseconds counts from creation, also
            // for deserialised scopes.
            _timer.Start();
        }

        public IReadOnlyDictionary<string, object> CollectedValues => GetCollectedMetadata();

        public IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes =>
            ImmutableDictionary<string, IScanMetadataCollectionScope>.Empty.AddRange(_childScopes);

        public string ScopeName { get; }

        public void Dispose()
        {
            // Don't merge Main scope into itself
            if (ScopeName != MainScopeName)
            {
                // A child merges into its parent before its own values are cleared below;
                // reversing these steps would merge nothing.
                _parent?.MergeChild(this);
            }
            else
            {
                _childScopes.Clear();
            }

            _scanMetadataCollection.Clear();

            _timer.Stop();
            // After Dispose the timer is null, so GetCollectedMetadata on a disposed scope throws.
            _timer = null;
        }

        /// <summary>
        /// Pushes all the collected values from a given child scope to its parent scope.
        /// </summary>
        private void MergeChild(ScanMetadataCollectionScope childScope)
        {
            foreach (var (key, value) in childScope.GetCollectedMetadata())
            {
                // TryAdd keeps the first value, so a key already in the parent is not overwritten;
                // for example "scopeMilliseconds" from child "Npm" lands as
                // "Npm.scopeMilliseconds".
                _scanMetadataCollection?.TryAdd(childScope.ScopeName + "." + key, value);
            }

            // Removal is by the child's own name, which matches the stored key because a renamed
            // child is rebuilt with that new name.
            _childScopes.TryRemove(childScope.ScopeName, out _);
        }

        public IScanMetadataCollectionScope StartNewScope(string name)
        {
            Ensure.NotNullOrWhitespace(nameof(name), name);
            // The attached scope is returned, which is a renamed copy when the name was taken.
            return AttachChild(new ScanMetadataCollectionScope(name, null, null));
        }

        /// <summary>
        /// Attaches a child scope to this scope, renaming it when its name is already taken, and
        /// returns the scope that was attached.
        /// </summary>
        private ScanMetadataCollectionScope AttachChild(ScanMetadataCollectionScope childScope)
        {
            var scopeName = childScope.ScopeName;

            // On a name clash the child is rebuilt under "name_ms", e.g. "Npm_437", and tried
            // again until a free name is found.
            while (!_childScopes.TryAdd(scopeName, childScope))
            {
                scopeName = $"{scopeName}_{DateTime.Now.Millisecond}";
                // The rebuilt scope gets a copy of the old one's values and a new timer.
                childScope = new ScanMetadataCollectionScope(scopeName, childScope._scanMetadataCollection, childScope._childScopes);
            }

            childScope._parent = this;
            // Already added by the loop above, so this TryAdd does nothing more.
            _childScopes.TryAdd(childScope.ScopeName, childScope);
            return childScope;
        }

        /// <summary>
        /// The first value for a key wins; later adds with the same key return false. A null item
        /// throws.
        /// </summary>
        public bool AddDiagnosticStringValue(string itemKey, object item) =>
            _scanMetadataCollection.TryAdd(itemKey, item.ToString());

        public bool AddDiagnosticBoolValue(string itemKey, bool item) => _scanMetadataCollection.TryAdd(itemKey, item);

        public bool AddDiagnosticNumericValue(string itemKey, double item) =>
            _scanMetadataCollection.TryAdd(itemKey, item);

        public Dictionary<string, object> GetCollectedMetadata()
        {
            long scopeTime = _timer.ElapsedMilliseconds;
            // Each call stores the current elapsed time, so calling it twice at 100 ms gives 100.
            _scanMetadataCollection.AddOrUpdate("scopeMilliseconds", scopeTime, (_, __) => scopeTime);

            return _scanMetadataCollection.ToDictionary(x => x.Key, x => x.Value);
        }
    }
}
