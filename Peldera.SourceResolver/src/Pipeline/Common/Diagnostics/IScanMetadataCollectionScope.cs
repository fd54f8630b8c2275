/*
 * Defines a disposable, named container of diagnostic key/value metadata that can open child
 * scopes, so a scan's diagnostics form a tree that GetCollectedMetadata can return as a
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Pipeline.Common.Diagnostics
{
    public interface IScanMetadataCollectionScope : IDisposable
    {
        string ScopeName { get; }
        IReadOnlyDictionary<string, object> CollectedValues { get; }
        IReadOnlyDictionary<string, IScanMetadataCollectionScope> ChildScopes { get; }
        IScanMetadataCollectionScope StartNewScope(string name);
        bool AddDiagnosticStringValue(string itemKey, object item);
        bool AddDiagnosticBoolValue(string itemKey, bool item);
        bool AddDiagnosticNumericValue(string itemKey, double item);
        Dictionary<string, object> GetCollectedMetadata();
    }
}
