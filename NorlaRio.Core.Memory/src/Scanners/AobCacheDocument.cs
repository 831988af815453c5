using System.Collections.Generic;

namespace NorlaRio.Core.Memory.Scanners;

/// <summary>
/// Persists AOB cache documents.
/// </summary>
public interface IAobCacheStore
{
    /// <summary>Returns null when there is no document at the path.</summary>
    AobCacheDocument? Load(string filePath);

    void Save(string filePath, AobCacheDocument document);
}

/// <summary>
/// Offsets keyed by pattern source text; -1 records a pattern that was not found.
/// </summary>
public sealed class AobCacheDocument
{
    /// <summary>The first offset of each pattern.</summary>
    public Dictionary<string, long> Entries { get; set; } = new();

    /// <summary>Every offset of each pattern, for patterns resolved as complete lists.</summary>
    public Dictionary<string, long[]> AllEntries { get; set; } = new();
}
