using System;
using System.Collections.Generic;

namespace NorlaRio.Core.Memory.Scanners;

/// <summary>
/// Place-once, run-many collection of patterns. Caches the per-batch anchor index
/// (first-byte buckets and a probe pattern) so the same data structure that
/// <see cref="MultiPatternScanner.FindAll"/> builds on the fly is amortized across
/// many scans. Bindings and poolers that scan the same pattern set across many
/// frame reads should construct one of these upfront.
/// </summary>
public sealed class CompiledPatternSet
{
    private readonly CompiledPattern[] _patterns;

    public CompiledPatternSet(IReadOnlyList<CompiledPattern> patterns)
    {
        if (patterns is null)
            throw new ArgumentNullException(nameof(patterns));

        // Copies into an array so later changes to the caller's list cannot fall out of step with
        // the index built below.
        _patterns = new CompiledPattern[patterns.Count];
        for (var index = 0; index < patterns.Count; index++)
            _patterns[index] = patterns[index] ?? throw new ArgumentException($"Pattern at index {index} is null.", nameof(patterns));

        // Built once here and reused by every scan of this set.
        Index = MultiPatternScanner.AnchorIndex.Build(_patterns);
    }

    public int Count => _patterns.Length;

    public CompiledPattern this[int index] => _patterns[index];

    internal MultiPatternScanner.AnchorIndex Index { get; }
}
