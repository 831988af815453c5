/*
 * Resolves byte-pattern offsets in a scan region, answering from a persisted cache document where
 * it can and scanning only for what the cache lacks. The static Resolve runs a plain scan when no
 * options are given. Otherwise it builds a resolver whose Resolve and ResolveAll first load the
 * document once through EnsureInitialized. They then read Entries (first offset per pattern
 * source) and AllEntries (full offset lists), write fresh scan results back, and save through
 * Persist. With no store the resolver only scans; an unreadable file is replaced by an empty
 * document, and a failed save is only logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace NorlaRio.Core.Memory.Scanners;

internal sealed class AobCacheResolver
{
    private readonly ScanRegion _region;
    private readonly AobCacheOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Stays null until EnsureInitialized runs, and stays null for good when the options have no
    /// store, which sends both Resolve paths to plain scans.
    /// </summary>
    private AobCacheDocument? _document;
    /// <summary>
    /// Set before loading, so a failed load is logged once and not retried on every call.
    /// </summary>
    private bool _initialized;

    public AobCacheResolver(ScanRegion region, AobCacheOptions options, ILogger logger)
    {
        _region = region ?? throw new ArgumentNullException(nameof(region));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public static AobCacheResolution Resolve(
        ScanRegion region,
        IReadOnlyList<CompiledPattern> patterns,
        AobCacheOptions? options,
        bool allowParallel,
        ILogger logger)
    {
        if (options is null)
            return ScanFirstResults(region.Span, patterns, allowParallel);

        return new AobCacheResolver(region, options, logger).Resolve(patterns, allowParallel);
    }

    public AobCacheResolution Resolve(IReadOnlyList<CompiledPattern> patterns, bool allowParallel)
    {
        if (patterns.Count == 0)
            return new AobCacheResolution([], 0, 0, 0);

        EnsureInitialized();
        if (_document is null)
            return ScanFirstResults(_region.Span, patterns, allowParallel);

        var offsets = new long[patterns.Count];
        var missingPatterns = new List<CompiledPattern>();
        var missingIndices = new List<int>();
        var cacheHits = 0;

        for (var index = 0; index < patterns.Count; index++)
        {
            var pattern = patterns[index];
            if (TryGetFirstCachedOffset(pattern, out var offset))
            {
                offsets[index] = offset;
                cacheHits++;
                continue;
            }

            // The -1 is a placeholder that the fresh scan overwrites; missingIndices maps each
            // position in missingPatterns back to its position in patterns, e.g. patterns A, B, C
            // with only B cached gives missingIndices [0, 2].
            offsets[index] = -1;
            missingPatterns.Add(pattern);
            missingIndices.Add(index);
        }

        var scanMilliseconds = 0L;
        if (missingPatterns.Count > 0)
        {
            var fresh = ScanFirstResults(_region.Span, missingPatterns, allowParallel);
            scanMilliseconds = fresh.ScanMilliseconds;
            for (var offsetIndex = 0; offsetIndex < fresh.Offsets.Length; offsetIndex++)
            {
                var resultIndex = missingIndices[offsetIndex];
                var pattern = patterns[resultIndex];
                var offset = fresh.Offsets[offsetIndex];
                offsets[resultIndex] = offset;
                // Every rescanned pattern gets its new first offset cached, and any full list for
                // it is dropped so the two entries cannot disagree.
                _document.Entries[pattern.Source] = offset;
                _document.AllEntries.Remove(pattern.Source);
            }

            // Saved once per call, after all fresh offsets are merged.
            Persist();
        }

        // Hits plus scanned count always equals patterns.Count; the timing covers only the scan of
        // the missing patterns.
        return new AobCacheResolution(offsets, cacheHits, missingPatterns.Count, scanMilliseconds);
    }

    public AobCacheAllResolution ResolveAll(CompiledPattern pattern, int limit)
    {
        if (pattern is null)
            throw new ArgumentNullException(nameof(pattern));
        // A non-positive limit returns empty without loading the cache or scanning.
        if (limit <= 0)
            return new AobCacheAllResolution([], false, false, 0);

        EnsureInitialized();
        if (_document is null)
            return ScanAllResults(_region.Span, pattern, limit);

        if (_document.AllEntries.TryGetValue(pattern.Source, out var cachedOffsets))
        {
            // A cached list may be longer than the limit; Complete is true only when the whole
            // list fits, e.g. 5 cached offsets with limit 3 return 3 offsets and Complete false.
            var count = Math.Min(limit, cachedOffsets.Length);
            var result = new long[count];
            Array.Copy(cachedOffsets, result, count);
            return new AobCacheAllResolution(result, true, count == cachedOffsets.Length, 0);
        }

        // A first offset of -1 records that the pattern matched nothing, so an empty, complete
        // result is returned without scanning.
        if (_document.Entries.TryGetValue(pattern.Source, out var firstOffset) && firstOffset == -1)
            return new AobCacheAllResolution([], true, true, 0);

        var fresh = ScanAllResults(_region.Span, pattern, limit);
        // Only a complete list is cached in AllEntries, so a list cut short by the limit is never
        // served later as the full set.
        _document.Entries[pattern.Source] = fresh.Offsets.Length == 0 ? -1 : fresh.Offsets[0];
        if (fresh.Complete)
            _document.AllEntries[pattern.Source] = fresh.Offsets;
        else
            _document.AllEntries.Remove(pattern.Source);

        Persist();
        return fresh;
    }

    /// <summary>
    /// Entries is checked before AllEntries; a cached empty full list reads as -1.
    /// </summary>
    private bool TryGetFirstCachedOffset(CompiledPattern pattern, out long offset)
    {
        if (_document!.Entries.TryGetValue(pattern.Source, out offset))
            return true;

        if (_document.AllEntries.TryGetValue(pattern.Source, out var offsets))
        {
            offset = offsets.Length == 0 ? -1 : offsets[0];
            return true;
        }

        offset = -1;
        return false;
    }

    private void EnsureInitialized()
    {
        if (_initialized)
            return;

        _initialized = true;
        if (_options.Store is null)
        {
            _logger.LogWarning("AOB cache {CachePath} has no store; falling back to normal scans.", _options.FilePath);
            return;
        }

        AobCacheDocument? loaded = null;
        try
        {
            loaded = _options.Store.Load(_options.FilePath);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogWarning(exception,
                "Could not read AOB cache {CachePath}; rebuilding it from normal scans.",
                _options.FilePath);
        }

        _document = loaded ?? new AobCacheDocument();
    }

    private void Persist()
    {
        try
        {
            // Only reached after _document was found non-null, which requires a store, so both
            // null-forgiving operators hold.
            _options.Store!.Save(_options.FilePath, _document!);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogWarning(exception,
                "Could not write AOB cache {CachePath}; scanning will continue without persistence.",
                _options.FilePath);
        }
    }

    /// <summary>
    /// Reports every pattern as scanned with zero cache hits, timing the whole batch.
    /// </summary>
    private static AobCacheResolution ScanFirstResults(
        ReadOnlySpan<byte> region,
        IReadOnlyList<CompiledPattern> patterns,
        bool allowParallel)
    {
        if (patterns.Count == 0)
            return new AobCacheResolution([], 0, 0, 0);

        var results = new long[patterns.Count];
        var stopwatch = Stopwatch.StartNew();
        MultiPatternScanner.FindAll(region, patterns, results, allowParallel);
        stopwatch.Stop();

        return new AobCacheResolution(results, 0, patterns.Count, stopwatch.ElapsedMilliseconds);
    }

    private static AobCacheAllResolution ScanAllResults(
        ReadOnlySpan<byte> region,
        CompiledPattern pattern,
        int limit)
    {
        var offsets = new List<long>();
        var offset = 0;
        var complete = false;
        var stopwatch = Stopwatch.StartNew();

        // Each search restarts one byte past the previous hit, so overlapping matches are found,
        // e.g. pattern AA AA in bytes AA AA AA finds hits at 0 and 1.
        while (offsets.Count < limit && offset < region.Length)
        {
            var hit = MultiPatternScanner.FindFirst(region.Slice(offset), pattern);
            if (hit < 0)
            {
                complete = true;
                break;
            }

            var absolute = offset + hit;
            offsets.Add(absolute);
            offset = unchecked((int)absolute) + 1;
        }

        // Reaching the end of the region counts as complete even when the limit was hit on the
        // same step; an empty region yields no offsets and Complete true.
        if (offset >= region.Length)
            complete = true;

        stopwatch.Stop();
        return new AobCacheAllResolution(offsets.ToArray(), false, complete, stopwatch.ElapsedMilliseconds);
    }
}

/// <summary>
/// Offsets line up index for index with the requested patterns.
/// </summary>
internal readonly struct AobCacheResolution
{
    public AobCacheResolution(
        long[] offsets,
        int cacheHitCount,
        int scannedPatternCount,
        long scanMilliseconds)
    {
        Offsets = offsets;
        CacheHitCount = cacheHitCount;
        ScannedPatternCount = scannedPatternCount;
        ScanMilliseconds = scanMilliseconds;
    }

    public long[] Offsets { get; }
    public int CacheHitCount { get; }
    public int ScannedPatternCount { get; }
    public long ScanMilliseconds { get; }
}

/// <summary>
/// CacheHit tells whether Offsets came from the cache; Complete tells whether Offsets holds every
/// match rather than only the first limit.
/// </summary>
internal readonly struct AobCacheAllResolution
{
    public AobCacheAllResolution(long[] offsets, bool cacheHit, bool complete, long scanMilliseconds)
    {
        Offsets = offsets;
        CacheHit = cacheHit;
        Complete = complete;
        ScanMilliseconds = scanMilliseconds;
    }

    public long[] Offsets { get; }
    public bool CacheHit { get; }
    public bool Complete { get; }
    public long ScanMilliseconds { get; }
}
