/*
 * Per-scan store of the project path, the scan arguments and keyed values shared between pipeline
 * steps. Values are kept as objects in a concurrent dictionary and typed on read by TryConvert,
 * which also unwraps PipelineContextValue wrappers. Dispose runs once and disposes each stored
 * value that is IDisposable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver.Services
{
    public sealed class ProjectContext : IProjectContext, IDisposable
    {
        private readonly ConcurrentDictionary<string, object> _contextValues = new();
        private int _isDisposedWhenNotZero = 0;

        public ProjectContext(string rootProjectPath, ScanArguments scanArguments)
        {
            ProjectPath = rootProjectPath;
            ScanArguments = scanArguments;
            ScanId = scanArguments.ScanId;
            this.InitializeDiagnosticsScope<ScanMetadataCollectionScope>();
        }
        
        public string ProjectPath { get; }
        
        public Guid ScanId { get; }
        
        public ScanArguments ScanArguments { get; }

        /// <summary>
        /// GetOrAdd may run valueFactory more than once when threads race for a new key, but only
        /// one result is stored and every caller gets that one.
        /// </summary>
        public T GetOrAddContextValue<T>(string key, Func<T> valueFactory) =>
            TryConvert<T>(key, _contextValues.GetOrAdd(key, _ => valueFactory()));
        
        /// <summary>
        /// The update factory receives the current value already converted to T, and the plain T it
        /// returns is stored without a wrapper.
        /// </summary>
        public T AddOrUpdateContextValue<T>(string key, Func<T> valueFactory, Func<T, T> updateFactory) =>
            TryConvert<T>(key,
                _contextValues.AddOrUpdate(key, _ => valueFactory(), (keyParam, current) =>
                    updateFactory(TryConvert<T>(keyParam, current))));
        
        public T GetContextValue<T>(string key)
        {
            // The indexer throws KeyNotFoundException for a key that was never added.
            var contextValue = _contextValues[key];
            return TryConvert<T>(key, contextValue);
        }

        /// <summary>
        /// Checks the wrapper first, then tries a direct cast: a stored
        /// PipelineContextValue&lt;int&gt; with Value 5 read as int gives 5, and a stored string
        /// read as int throws InvalidCastException. A stored null also throws, because a type
        /// pattern never matches null.
        /// </summary>
        private static T TryConvert<T>(string key, object contextValue) =>
            contextValue switch
            {
                PipelineContextValue<T> pipelineContextValue => pipelineContextValue.Value,
                T castedContextValue => castedContextValue,
                _ => throw new InvalidCastException(
                    $"Context value {contextValue} matching the {key} key cannot be converted into {typeof(T)} type")
            };

        public IEnumerable<KeyValuePair<string, object>> GetContextValues() => _contextValues.ToImmutableList();
        
        public void Deconstruct(out string projectPath, out ScanArguments scanArguments)
        {
            projectPath = ProjectPath;
            scanArguments = ScanArguments;
        }
        
        public void Dispose()
        {
            // Only the first call swaps the flag from 0 to 1 and goes on; later or concurrent
            // calls return at once.
            if (Interlocked.CompareExchange(ref _isDisposedWhenNotZero, 1, 0) != 0)
            {
                return;
            }

            foreach (string key in _contextValues.Keys.ToList())
            {
                if (_contextValues.TryRemove(key, out object value) && value is IDisposable disposableValue)
                {
                    disposableValue.Dispose();
                }
            }
        }
    }
}
