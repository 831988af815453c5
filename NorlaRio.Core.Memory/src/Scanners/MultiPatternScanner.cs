using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace NorlaRio.Core.Memory.Scanners;

/// <summary>
/// AoB match engine. <see cref="FindFirst(System.ReadOnlySpan{byte},CompiledPattern)"/>
/// scans for a single pattern with an anchor-vector sweep; <see cref="FindAll(System.ReadOnlySpan{byte},
/// System.Collections.Generic.IReadOnlyList{CompiledPattern},System.Span{long},bool)"/> shares one
/// haystack sweep for any number of patterns, with a bucket lookup per anchor hit, sharded over
/// <see cref="Parallel.For(int, int, System.Action{int})"/> above a size threshold.
/// </summary>
public static class MultiPatternScanner
{
    /// <summary>
    /// Minimum haystack size for a parallel sweep, and also the share per worker. For example, 20
    /// MiB on 8 cores gives min(8, max(2, 5)) = 5 workers.
    /// </summary>
    private const int ParallelThresholdBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Bit 16 sits above the two key bytes in bits 0–15. Two equal bytes anchored on the second
    /// byte therefore get a different key from the same bytes anchored on the first.
    /// </summary>
    private const int AnchorIsSecondFlag = 1 << 16;

    /// <summary>
    /// Resolves a single pattern in the region through the AoB cache and returns its offset.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="region"/>, <paramref name="pattern"/>, or <paramref name="cache"/> is <see langword="null"/>.</exception>
    public static long FindFirst(
        ScanRegion region,
        CompiledPattern pattern,
        AobCacheOptions cache,
        ILogger? logger = null)
    {
        if (region == null)
        {
            throw new ArgumentNullException(nameof(region));
        }

        if (pattern == null)
        {
            throw new ArgumentNullException(nameof(pattern));
        }

        if (cache == null)
        {
            throw new ArgumentNullException(nameof(cache));
        }

        // The single pattern goes through the shared resolver as a one-element list with parallel
        // scanning off. Offsets[0] is its offset.
        return AobCacheResolver.Resolve(
            region,
            new[] { pattern },
            cache,
            allowParallel: false,
            logger ?? NullLogger.Instance).Offsets[0];
    }

    /// <summary>
    /// Bulk counterpart of <see cref="FindFirst(ScanRegion,CompiledPattern,AobCacheOptions,ILogger?)"/>:
    /// resolves every pattern in the region through the AoB cache and copies the offsets into
    /// <paramref name="results"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="region"/>, <paramref name="patterns"/>, or <paramref name="cache"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Thrown when <paramref name="results"/> is smaller than <paramref name="patterns"/>.</exception>
    public static void FindAll(
        ScanRegion region,
        IReadOnlyList<CompiledPattern> patterns,
        Span<long> results,
        AobCacheOptions cache,
        bool allowParallel = true,
        ILogger? logger = null)
    {
        if (region == null)
        {
            throw new ArgumentNullException(nameof(region));
        }

        if (patterns == null)
        {
            throw new ArgumentNullException(nameof(patterns));
        }

        if (results.Length < patterns.Count)
        {
            throw new ArgumentException("Results buffer is smaller than the pattern list.", nameof(results));
        }

        if (cache == null)
        {
            throw new ArgumentNullException(nameof(cache));
        }

        AobCacheResolution resolved = AobCacheResolver.Resolve(
            region,
            patterns,
            cache,
            allowParallel,
            logger ?? NullLogger.Instance);

        resolved.Offsets.AsSpan().CopyTo(results);
    }

    /// <summary>
    /// Uncached sweep of a raw span: a single pattern goes straight to
    /// <see cref="FindFirst(System.ReadOnlySpan{byte},CompiledPattern)"/>; everything else sweeps through
    /// <see cref="FindAll(System.ReadOnlySpan{byte},CompiledPatternSet,System.Span{long},bool)"/>.
    /// </summary>
    public static void FindAll(
        ReadOnlySpan<byte> haystack,
        IReadOnlyList<CompiledPattern> patterns,
        Span<long> results,
        bool allowParallel = true)
    {
        if (patterns == null)
        {
            throw new ArgumentNullException(nameof(patterns));
        }

        if (results.Length < patterns.Count)
        {
            throw new ArgumentException("Results buffer is smaller than the pattern list.", nameof(results));
        }

        if (patterns.Count == 0)
        {
            return;
        }

        // One pattern skips building a CompiledPatternSet. A null entry is reported here under
        // "patterns", before FindFirst would reject it under its own parameter name.
        if (patterns.Count == 1)
        {
            CompiledPattern single = patterns[0] ?? throw new ArgumentException("Pattern at index 0 is null.", nameof(patterns));
            results[0] = FindFirst(haystack, single);
            return;
        }

        // A new set is built on every call. A caller that scans repeatedly can keep a
        // CompiledPatternSet and call that overload directly.
        FindAll(haystack, new CompiledPatternSet(patterns), results, allowParallel);
    }

    /// <summary>
    /// Bulk sweep: anchor candidates are verified against their per-anchor pattern bucket
    /// (<see cref="MultiPatternScanner.AnchorIndex"/>), the sweep itself being
    /// <see cref="Vector{T}"/> anchor matching with a scalar tail. Each result holds the first
    /// occurrence of its pattern or -1. Above the threshold the haystack is split into
    /// <c>min(ProcessorCount, bytes / 4 MiB)</c> chunks (at least two); each worker keeps its
    /// lowest offset per pattern and the combine takes the minimum across workers.
    /// </summary>
    public static unsafe void FindAll(
        ReadOnlySpan<byte> haystack,
        CompiledPatternSet patterns,
        Span<long> results,
        bool allowParallel = true)
    {
        if (patterns == null)
        {
            throw new ArgumentNullException(nameof(patterns));
        }

        if (results.Length < patterns.Count)
        {
            throw new ArgumentException("Results buffer is smaller than the pattern set.", nameof(results));
        }

        // Every slot must start at -1. Sweep and VerifyBucket treat a negative slot as unresolved
        // and never overwrite a slot that is already >= 0.
        for (int i = 0; i < patterns.Count; i++)
        {
            results[i] = -1;
        }

        // This runs after the -1 fill, so an empty haystack still reports every pattern as not
        // found.
        if (patterns.Count == 0 || haystack.IsEmpty)
        {
            return;
        }

        if (patterns.Count == 1)
        {
            results[0] = FindFirst(haystack, patterns[0]);
            return;
        }

        AnchorIndex index = patterns.Index;

        fixed (byte* haystackPointer = &haystack.GetPinnableReference())
        {
            int length = haystack.Length;

            // Below 4 MiB, on a single core, or when parallelism is off, one sweep covers the
            // whole span and writes straight into results.
            if (!allowParallel || length < ParallelThresholdBytes || Environment.ProcessorCount <= 1)
            {
                fixed (long* resultsPointer = &results.GetPinnableReference())
                {
                    Sweep(haystackPointer, length, 0, length, index, resultsPointer, patterns.Count);
                }

                return;
            }

            // With length at or above the threshold, Max(2, ...) forces at least two workers. For
            // example, 64 MiB on 8 cores gives min(8, 16) = 8, and 10 MiB on 16 cores gives
            // min(16, 2) = 2.
            int workers = Math.Min(Environment.ProcessorCount, Math.Max(2, length / ParallelThresholdBytes));
            long[][] partials = new long[workers][];
            // The last worker also takes the remainder. For example, 10,000,001 bytes over 2
            // workers gives [0, 5,000,000) and [5,000,000, 10,000,001).
            int chunk = length / workers;
            // A fixed pointer cannot be captured by the lambda, so it travels as nint. The span
            // stays pinned because Parallel.For returns only after every worker has finished,
            // still inside the fixed block.
            nint haystackAddress = (nint)haystackPointer;

            Parallel.For(0, workers, w =>
            {
                // Only anchor positions are split between workers. Sweep still gets the full
                // length, so a match whose anchor lies in this chunk may begin before `from` or
                // end after `to`.
                int from = w * chunk;
                int to = w == workers - 1 ? length : from + chunk;
                // Each worker fills its own array and stores it at its own index in partials, so
                // no locking is needed.
                long[] local = new long[patterns.Count];
                for (int i = 0; i < local.Length; i++)
                {
                    local[i] = -1;
                }

                fixed (long* localPointer = local)
                {
                    Sweep((byte*)haystackAddress, length, from, to, index, localPointer, local.Length);
                }

                partials[w] = local;
            });

            // Each worker holds the lowest start it found per pattern. A pattern's start is its
            // anchor position minus a fixed AnchorIndex, so the minimum across workers is the
            // first occurrence overall.
            for (int w = 0; w < workers; w++)
            {
                long[] local = partials[w];
                for (int i = 0; i < local.Length; i++)
                {
                    if (local[i] < 0)
                    {
                        continue;
                    }

                    if (results[i] < 0 || local[i] < results[i])
                    {
                        results[i] = local[i];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uncached first-match scan of a single pattern: a vector sweep for the anchor byte with a
    /// scalar tail, each anchor hit verified against the pattern. Returns the match offset or -1.
    /// </summary>
    public static unsafe long FindFirst(ReadOnlySpan<byte> haystack, CompiledPattern pattern)
    {
        if (pattern == null)
        {
            throw new ArgumentNullException(nameof(pattern));
        }

        // Last valid start offset. For example, a 10-byte haystack and a 4-byte pattern give
        // starts 0..6.
        int limit = haystack.Length - pattern.Length;
        if (limit < 0)
        {
            return -1;
        }

        // The loop walks anchor positions (start + AnchorIndex) from AnchorIndex up to, but
        // excluding, anchorEnd. Every hit therefore leaves room for the whole pattern, and
        // MatchesAtAnchor needs no bounds check.
        int position = pattern.AnchorIndex;
        int anchorEnd = limit + pattern.AnchorIndex + 1;
        byte anchor = pattern.AnchorByte;

        fixed (byte* haystackPointer = &haystack.GetPinnableReference())
        {
            if (Vector.IsHardwareAccelerated)
            {
                int vectorWidth = Vector<byte>.Count;
                Vector<byte> broadcast = new(anchor);

                // The loop condition keeps each vectorWidth-byte read below anchorEnd. With
                // AnchorIndex inside the pattern, anchorEnd is at most haystack.Length.
                for (; position + vectorWidth <= anchorEnd; position += vectorWidth)
                {
                    Vector<byte> block = Unsafe.ReadUnaligned<Vector<byte>>(haystackPointer + position);
                    if (Vector.Equals(block, broadcast) == Vector<byte>.Zero)
                    {
                        continue;
                    }

                    // Lanes are walked in ascending order, so the first verified lane is the
                    // lowest offset. The per-lane byte test skips lanes that did not equal the
                    // anchor.
                    for (int lane = 0; lane < vectorWidth; lane++)
                    {
                        int at = position + lane;
                        if (haystackPointer[at] == anchor && MatchesAtAnchor(haystackPointer, at, pattern))
                        {
                            return at - pattern.AnchorIndex;
                        }
                    }
                }
            }

            // This picks up where the vector loop stopped. Without hardware acceleration it covers
            // the whole range.
            for (; position < anchorEnd; position++)
            {
                if (haystackPointer[position] == anchor && MatchesAtAnchor(haystackPointer, position, pattern))
                {
                    return position - pattern.AnchorIndex;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Checks the other fingerprint byte first (when the pattern has a fingerprint), then
    /// <see cref="CompiledPattern.MatchesAtUnchecked(byte*)"/> over the whole body.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe bool MatchesAtAnchor(byte* haystack, int at, CompiledPattern pattern)
    {
        int start = at - pattern.AnchorIndex;

        if (pattern.HasFingerprint)
        {
            // The fingerprint is two adjacent bytes that include the anchor. This checks the
            // neighbour that is not the anchor, which rejects most hits before the full
            // comparison.
            int other = pattern.FingerprintStart == pattern.AnchorIndex ? pattern.AnchorIndex + 1 : pattern.AnchorIndex - 1;
            if (haystack[start + other] != pattern.Bytes[other])
            {
                return false;
            }
        }

        return pattern.MatchesAtUnchecked(haystack + start);
    }

    /// <summary>
    /// Anchor sweep shared by the sequential call and by each parallel worker's chunk. With
    /// vector anchors available, each block is compared against every anchor vector, the
    /// results ORed into one mask; a block with any hit is walked lane by lane in ascending
    /// order through the flag table and <see cref="Verify"/>. A scalar loop covers the rest.
    /// Stops early once every pattern is resolved.
    /// </summary>
    private static unsafe void Sweep(
        byte* haystack,
        int length,
        int from,
        int to,
        AnchorIndex index,
        long* results,
        int resultCount)
    {
        // All slots are -1 on entry, so every pattern in this results array is still unresolved.
        int remaining = resultCount;
        int position = from;
        Vector<byte>[]? vectors = index.VectorAnchors;

        // VectorAnchors is null when there are no anchor bytes or more than eight distinct ones.
        // Only the scalar loop runs then.
        if (vectors is { Length: > 0 } && Vector.IsHardwareAccelerated)
        {
            int vectorWidth = Vector<byte>.Count;

            // The loop is bounded by `to`, not length, so this call never tests anchor positions
            // that belong to the next chunk.
            for (; position + vectorWidth <= to; position += vectorWidth)
            {
                Vector<byte> block = Unsafe.ReadUnaligned<Vector<byte>>(haystack + position);
                // The OR of the per-anchor comparisons sets a lane when its byte equals any anchor
                // byte.
                Vector<byte> mask = Vector.Equals(block, vectors[0]);

                for (int i = 1; i < vectors.Length; i++)
                {
                    mask |= Vector.Equals(block, vectors[i]);
                }

                if (mask == Vector<byte>.Zero)
                {
                    continue;
                }

                for (int lane = 0; lane < vectorWidth; lane++)
                {
                    int at = position + lane;
                    // The mask only shows that some lane hit, so each lane is checked again
                    // through the flag table.
                    if (index.AnchorFlags[haystack[at]] != 0 && Verify(haystack, length, at, index, results, ref remaining))
                    {
                        return;
                    }
                }
            }
        }

        for (; position < to; position++)
        {
            if (index.AnchorFlags[haystack[position]] != 0 && Verify(haystack, length, position, index, results, ref remaining))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Anchor hit verification: when the byte is a first-of-pair anchor, the pair bucket keyed by
    /// this byte and the next is verified; when it is a second-of-pair anchor, the pair bucket keyed
    /// by the previous byte and this one (with <see cref="AnchorIsSecondFlag"/>) is verified; then
    /// the single-anchor bucket of this byte. Returns <see langword="true"/> once every pattern
    /// is resolved.
    /// </summary>
    private static unsafe bool Verify(
        byte* haystack,
        int length,
        int at,
        AnchorIndex index,
        long* results,
        ref int remaining)
    {
        byte anchor = haystack[at];

        // A first-of-pair key needs the next byte. Testing against the full length lets a pair
        // cross the chunk end.
        if (index.PairFirstFlags[anchor] != 0 && at + 1 < length)
        {
            // Same key layout as Build: the first pair byte in bits 0–7 and the second in bits
            // 8–15. For example, bytes 0x48 0x8B give 0x8B48.
            int prefix = haystack[at] | (haystack[at + 1] << 8);
            if (index.PairBucketIds.TryGetValue(prefix, out int entry)
                && VerifyBucket(haystack, length, at, index, index.PairBucketStart[entry], index.PairBucketStart[entry + 1], index.PairBucketItems, results, ref remaining))
            {
                return true;
            }
        }

        // A second-of-pair key needs the previous byte, which may lie before the chunk start.
        if (index.PairSecondFlags[anchor] != 0 && at > 0)
        {
            int prefix = haystack[at - 1] | (haystack[at] << 8) | AnchorIsSecondFlag;
            if (index.PairBucketIds.TryGetValue(prefix, out int entry)
                && VerifyBucket(haystack, length, at, index, index.PairBucketStart[entry], index.PairBucketStart[entry + 1], index.PairBucketItems, results, ref remaining))
            {
                return true;
            }
        }

        // SingleBucketStart has 257 entries, so anchor + 1 stays in range for byte 255.
        int singleStart = index.SingleBucketStart[anchor];
        int singleEnd = index.SingleBucketStart[anchor + 1];

        return VerifyBucket(haystack, length, at, index, singleStart, singleEnd, index.SingleBucketItems, results, ref remaining);
    }

    private static unsafe bool VerifyBucket(
        byte* haystack,
        int length,
        int at,
        AnchorIndex index,
        int start,
        int end,
        int[] bucketItems,
        long* results,
        ref int remaining)
    {
        for (int k = start; k < end; k++)
        {
            int patternIndex = bucketItems[k];
            if (results[patternIndex] >= 0)
            {
                continue; // pattern already resolved
            }

            CompiledPattern pattern = index.Patterns[patternIndex];
            int patternStart = at - pattern.AnchorIndex;

            // Patterns sharing a bucket can have different AnchorIndex values, so bounds are
            // checked per pattern. A start before the chunk is allowed.
            if (patternStart < 0 || pattern.Length > length - patternStart)
            {
                continue; // match would run outside the haystack
            }

            if (pattern.MatchesAtUnchecked(haystack + patternStart))
            {
                results[patternIndex] = patternStart;
                // Once every slot is resolved, the whole sweep of this results array stops.
                if (--remaining == 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Shared immutable sweep structures: per-byte single-anchor buckets and a pair-prefix bucket
    /// index over the whole pattern set, plus per-byte flag tables that act as the sweep's
    /// prefilter, so the dictionary lookup runs only for flagged bytes.
    /// </summary>
    internal sealed class AnchorIndex
    {
        /// <summary>
        /// With more distinct anchor bytes than this, VectorAnchors stays null and the sweep is
        /// scalar only.
        /// </summary>
        private const int MaxVectorAnchors = 8;

        private AnchorIndex(
            CompiledPattern[] patterns,
            int[] singleBucketStart,
            int[] singleBucketItems,
            Dictionary<int, int> pairBucketIds,
            int[] pairBucketStart,
            int[] pairBucketItems,
            byte[] pairFirstFlags,
            byte[] pairSecondFlags,
            byte[] anchorFlags,
            Vector<byte>[]? vectorAnchors)
        {
            Patterns = patterns;
            SingleBucketStart = singleBucketStart;
            SingleBucketItems = singleBucketItems;
            PairBucketIds = pairBucketIds;
            PairBucketStart = pairBucketStart;
            PairBucketItems = pairBucketItems;
            PairFirstFlags = pairFirstFlags;
            PairSecondFlags = pairSecondFlags;
            AnchorFlags = anchorFlags;
            VectorAnchors = vectorAnchors;
        }

        internal CompiledPattern[] Patterns { get; }

        internal int[] SingleBucketStart { get; }

        internal int[] SingleBucketItems { get; }

        internal Dictionary<int, int> PairBucketIds { get; }

        internal int[] PairBucketStart { get; }

        internal int[] PairBucketItems { get; }

        /// <summary>
        /// One flag per byte value: anchor byte of a pattern whose anchor is the first byte of its
        /// fingerprint pair; the pair key is this byte and the next.
        /// </summary>
        internal byte[] PairFirstFlags { get; }

        /// <summary>
        /// One flag per byte value: anchor byte of a pattern whose anchor is the second byte of its
        /// fingerprint pair; the pair key is the previous byte and this one.
        /// </summary>
        internal byte[] PairSecondFlags { get; }

        /// <summary>One flag per byte value: any anchor byte, single or pair.</summary>
        internal byte[] AnchorFlags { get; }

        /// <summary>
        /// One broadcast vector per active anchor byte, or <see langword="null"/> when there are
        /// none or more than eight — the scalar anchor scan covers that case.
        /// </summary>
        internal Vector<byte>[]? VectorAnchors { get; }

        internal static AnchorIndex Build(IReadOnlyList<CompiledPattern> patterns)
        {
            // A CompiledPattern[] is kept by reference rather than copied. The bucket entries are
            // positions in this array and in results.
            CompiledPattern[] ordered =
                patterns is CompiledPattern[] array ? array : new CompiledPattern[patterns.Count];

            if (!ReferenceEquals(ordered, patterns))
            {
                for (int position = 0; position < patterns.Count; position++)
                {
                    ordered[position] = patterns[position];
                }
            }

            // Counting-sort layout: counts go to anchor + 1, and the prefix sum turns them into
            // starts. Bucket b then spans [start[b], start[b+1]).
            int[] singleLengths = new int[256 + 1];
            byte[] pairFirst = new byte[256];
            byte[] pairSecond = new byte[256];
            byte[] anchorFlags = new byte[256];
            Dictionary<int, int> pairEntries = new();
            List<int> pairCounts = new();

            for (int index = 0; index < ordered.Length; index++)
            {
                CompiledPattern pattern = ordered[index];
                byte anchor = pattern.AnchorByte;
                anchorFlags[anchor] = 1;

                if (!pattern.HasFingerprint)
                {
                    singleLengths[anchor + 1]++;
                    continue;
                }

                int first = pattern.FingerprintStart;
                int prefix = pattern.Bytes[first] | (pattern.Bytes[first + 1] << 8);

                // Anchor on the second pair byte: the key gets the flag bit, matching the lookup
                // in Verify.
                if (pattern.AnchorIndex == first + 1)
                {
                    prefix |= AnchorIsSecondFlag;
                    pairSecond[anchor] = 1;
                }
                else
                {
                    pairFirst[anchor] = 1;
                }

                // Entry ids are dense from 0 in first-seen order and index pairCounts and
                // pairStart.
                if (!pairEntries.TryGetValue(prefix, out int entry))
                {
                    entry = pairEntries.Count;
                    pairEntries.Add(prefix, entry);
                    pairCounts.Add(0);
                }

                pairCounts[entry]++;
            }

            // Example: byte 0x00 anchors one pattern and 0x05 two. The starts become [1] = 1 and
            // [6] = 3, so bucket 0 is [0, 1) and bucket 5 is [1, 3).
            for (int b = 0; b < 256; b++)
            {
                singleLengths[b + 1] += singleLengths[b];
            }

            int[] singleItems = new int[singleLengths[256]];
            int[] singleFill = new int[256];

            int[] pairStart = new int[pairCounts.Count + 1];
            for (int index = 0; index < pairCounts.Count; index++)
            {
                pairStart[index + 1] = pairStart[index] + pairCounts[index];
            }

            int[] pairItems = new int[pairStart[pairCounts.Count]];
            int[] pairFill = new int[pairCounts.Count];

            // The second pass goes in pattern order, so each bucket lists pattern indexes in
            // ascending order.
            for (int index = 0; index < ordered.Length; index++)
            {
                CompiledPattern pattern = ordered[index];
                if (!pattern.HasFingerprint)
                {
                    byte anchor = pattern.AnchorByte;
                    singleItems[singleLengths[anchor] + singleFill[anchor]++] = index;
                    continue;
                }

                int first = pattern.FingerprintStart;
                int prefix = pattern.Bytes[first] | (pattern.Bytes[first + 1] << 8);
                if (pattern.AnchorIndex == first + 1)
                {
                    prefix |= AnchorIsSecondFlag;
                }

                int entry = pairEntries[prefix];
                pairItems[pairStart[entry] + pairFill[entry]++] = index;
            }

            // This counts every distinct anchor byte, pair anchors included.
            int anchorClasses = 0;
            for (int b = 0; b < 256; b++)
            {
                if (anchorFlags[b] != 0)
                {
                    anchorClasses++;
                }
            }

            Vector<byte>[]? vectorAnchors = null;
            if (anchorClasses > 0 && anchorClasses <= MaxVectorAnchors)
            {
                vectorAnchors = new Vector<byte>[anchorClasses];
                int slot = 0;
                for (int b = 0; b < 256; b++)
                {
                    if (anchorFlags[b] != 0)
                    {
                        vectorAnchors[slot++] = new Vector<byte>((byte)b);
                    }
                }
            }

            return new AnchorIndex(
                ordered,
                singleLengths,
                singleItems,
                pairEntries,
                pairStart,
                pairItems,
                pairFirst,
                pairSecond,
                anchorFlags,
                vectorAnchors);
        }
    }
}
