/*
 * Checks that scanning one haystack for several wildcard patterns fills one result slot per
 * pattern with the offset of its first match, or -1. These answers must match FindFirst, a naive
 * byte-by-byte scan, and, when the parallel sweep is used, the sequential one. A
 * CompiledPatternSet is built once and may be reused, and each scan resets its slots first. The
 * tests also pin down the pattern text syntax and what Parse refuses.
 */
using System;
using System.Linq;
using NorlaRio.Core.Memory.Scanners;

namespace NorlaRio.Tests.Core;

public class MultiPatternScannerTests
{
    [Fact]
    public void FindAll_GivesTheFirstOccurrenceOfEachPattern()
    {
        byte[] code = new byte[256];
        // The same pattern is also placed at 0x80, but only the first offset, 0x10, is expected.
        Place(code, 0x10, 0x48, 0x8B, 0x05, 0x11, 0x22, 0x33, 0x44);
        Place(code, 0x40, 0xE8, 0x01, 0x02, 0x03, 0x04, 0x90);
        Place(code, 0x80, 0x48, 0x8B, 0x05, 0x55, 0x66, 0x77, 0x88);
        // Comma, tab and space all separate tokens, and ??, * and ? each stand for one wildcard
        // byte. The second pattern is therefore E8, four wildcards and 90, six bytes that match at
        // 0x40.
        CompiledPattern[] patterns =
        [
            CompiledPattern.Parse("48 8B 05 ?? ?? ?? ??"),
            CompiledPattern.Parse("E8,??,*\t?? ? 90"),
            CompiledPattern.Parse("DE AD BE EF"),
        ];
        var results = new long[3];

        MultiPatternScanner.FindAll(code, patterns, results);

        Assert.Equal([0x10, 0x40, -1], results);
        Assert.Equal(0x40, MultiPatternScanner.FindFirst(code, patterns[1]));
    }

    [Theory]
    [InlineData(4)]  // at most eight anchor bytes: vector sweep
    [InlineData(16)] // more anchor bytes: scalar sweep only
    public void FindAll_AgreesWithANaiveScan(int count)
    {
        // Seeding with count makes each row's haystack and patterns reproducible.
        var random = new Random(count);
        byte[] haystack = new byte[64 * 1024];
        random.NextBytes(haystack);
        // Slices of the haystack with some wildcards, and every fourth pattern made up (absent).
        var patterns = Enumerable.Range(0, count).Select(i =>
        {
            int length = random.Next(2, 12);
            byte[] source = i % 4 == 3 ? RandomBytes(random, length) : haystack.AsSpan(random.Next(haystack.Length - length), length).ToArray();
            // The first byte is never a wildcard (j > 0), so each pattern keeps the literal byte
            // that Parse requires. Each later byte becomes ?? with a chance of one in four.
            return CompiledPattern.Parse(string.Join(" ", source.Select((b, j) => j > 0 && random.Next(4) == 0 ? "??" : b.ToString("X2"))));
        }).ToArray();
        var set = new CompiledPatternSet(patterns);
        // Vector anchors exist only for at most eight patterns, which matches the two rows.
        Assert.Equal(count > 8, set.Index.VectorAnchors is null);
        var results = new long[count];

        MultiPatternScanner.FindAll(haystack, set, results);

        Assert.Equal(patterns.Select(p => Naive(haystack, p)), results);
        Assert.Contains(-1L, results);
        Assert.All(patterns, p => Assert.Equal(Naive(haystack, p), MultiPatternScanner.FindFirst(haystack, p)));
    }

    [Fact]
    public void FindAll_ParallelSweepGivesTheSequentialAnswers()
    {
        // Below 8 MiB the sweep splits into exactly two workers, at the middle.
        byte[] haystack = new byte[5 * 1024 * 1024];
        int middle = haystack.Length / 2;
        Place(haystack, 100, 0x11, 0x22, 0x33, 0x44);
        Place(haystack, middle + 100, 0x11, 0x22, 0x33, 0x44);
        Place(haystack, middle + 5000, 0x55, 0x66, 0x00, 0x77);
        // This five-byte match starts two bytes before the split and ends after it, so a worker
        // must find matches that cross its boundary.
        Place(haystack, middle - 2, 0x48, 0x8B, 0x48, 0x8B, 0x77);
        CompiledPattern[] patterns =
        [
            CompiledPattern.Parse("11 22 33 44"),    // in both halves: the first wins
            CompiledPattern.Parse("55 66 ?? 77"),    // only in the second half
            CompiledPattern.Parse("48 8B 48 8B 77"), // anchor 77 in the second half, start in the first
            CompiledPattern.Parse("DE AD BE EF"),
        ];
        var parallel = new long[4];
        var sequential = new long[4];

        MultiPatternScanner.FindAll(haystack, patterns, parallel, allowParallel: true);
        MultiPatternScanner.FindAll(haystack, patterns, sequential, allowParallel: false);

        Assert.Equal([100, middle + 5000, middle - 2, -1], parallel);
        Assert.Equal(parallel, sequential);
    }

    [Fact]
    public void CompiledPatternSet_IsReusedAcrossScans()
    {
        var set = new CompiledPatternSet([CompiledPattern.Parse("AB CD"), CompiledPattern.Parse("12 ?? 34")]);
        var results = new long[2];

        MultiPatternScanner.FindAll([0x00, 0xAB, 0xCD, 0x12, 0xFF, 0x34], set, results);
        Assert.Equal([1, 3], results);

        // Every scan starts its slots at -1 again, an empty haystack included.
        MultiPatternScanner.FindAll([0x12, 0x00, 0x34, 0x00], set, results);
        // AB CD is absent from the second haystack, and 12 00 34 matches 12 ?? 34 at 0.
        Assert.Equal([-1, 0], results);
        MultiPatternScanner.FindAll(ReadOnlySpan<byte>.Empty, set, results);
        Assert.Equal([-1, -1], results);

        // Two patterns with only one result slot are refused.
        Assert.Throws<ArgumentException>(() => MultiPatternScanner.FindAll(new byte[4], set, new long[1]));
    }

    [Theory]
    [InlineData("")]
    [InlineData(",,")]
    [InlineData("?? * ?")]
    [InlineData("48 GG")]
    public void Parse_RejectsPatternsWithoutLiteralBytesOrWithBadTokens(string pattern)
    {
        Assert.Throws<ArgumentException>(() => CompiledPattern.Parse(pattern));
    }

    internal static void Place(byte[] haystack, int offset, params byte[] bytes) => bytes.CopyTo(haystack, offset);

    private static byte[] RandomBytes(Random random, int length)
    {
        // The four extra bytes make these absent patterns 6 to 15 bytes long.
        var bytes = new byte[length + 4];
        random.NextBytes(bytes);
        return bytes;
    }

    private static long Naive(byte[] haystack, CompiledPattern pattern)
    {
        for (int i = 0; i + pattern.Length <= haystack.Length; i++)
        {
            // A zero mask byte is a wildcard; at any other position the haystack byte must equal
            // the pattern byte.
            if (Enumerable.Range(0, pattern.Length).All(j => pattern.Mask[j] == 0 || haystack[i + j] == pattern.Bytes[j]))
                return i;
        }

        return -1;
    }
}
