/*
 * Exercises a pool allocator over mapped pages. Requests are rounded up to multiples of 16, and
 * freed blocks are handed out again and merge with free neighbours. Misuse throws: exhaustion, an
 * address that starts no block, a second free, or use after Dispose. Each test builds its own one-
 * or three-page pool inside a using, so no test sees another's blocks.
 */
using System;
using System.Linq;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Platform;

namespace NorlaRio.Tests.Core;

public class MmapMemoryManagerTests
{
    private static readonly ulong PageSize = (ulong)PlatformInfo.PageSize;

    [Fact]
    public unsafe void Allocate_HandsOutDistinctWritableBlocksAndReusesFreedOnes()
    {
        using var pool = new MmapMemoryManager(PageSize, null);

        nint first = pool.Allocate(100);
        nint second = pool.Allocate(1);
        new Span<byte>((void*)first, 100).Fill(0xAA);
        *(byte*)second = 0xBB;

        Assert.Equal(first + 112, second); // 100 rounds up to 112, a multiple of 16
        Assert.Equal(0xAA, ((byte*)first)[99]);
        Assert.Equal(0xBB, *(byte*)second);
        pool.Free(first);
        // The freed 112-byte block at the pool start can hold 64 bytes, and the test expects that
        // block back rather than space after second.
        Assert.Equal(first, pool.Allocate(64));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Free_MergesFreeNeighbours(bool freeFirstBlockFirst)
    {
        using var pool = new MmapMemoryManager(PageSize, null);
        // Three quarter-page blocks leave one quarter page free at the tail.
        nint a = pool.Allocate(PageSize / 4);
        nint b = pool.Allocate(PageSize / 4);
        nint c = pool.Allocate(PageSize / 4);

        pool.Free(freeFirstBlockFirst ? a : b);
        pool.Free(freeFirstBlockFirst ? b : a);

        // A half page fits at a only if a and b became one block, whichever of them was freed
        // first.
        Assert.Equal(a, pool.Allocate(PageSize / 2));
        pool.Free(c);
        // c merged with the free tail: the rest of the pool is one block again.
        Assert.Equal(c, pool.Allocate(PageSize / 2));
    }

    [Fact]
    public void Allocate_FailsWhenThePoolIsExhausted_FreeRefusesUnknownBlocks()
    {
        using var pool = new MmapMemoryManager(PageSize, null);
        nint all = pool.Allocate(PageSize);

        Assert.Throws<OutOfMemoryException>(() => pool.Allocate(1));
        // An address inside a block but not at its start is refused.
        Assert.Throws<ArgumentException>(() => pool.Free(all + 16));
        pool.Free(all);
        Assert.Throws<ArgumentException>(() => pool.Free(all));
    }

    [Fact]
    public void Allocate_RefusesASizeThatWrapsWhenRoundedUp()
    {
        using var pool = new MmapMemoryManager(PageSize, null);
        // Rounding ulong.MaxValue up to a multiple of 16 would wrap to a tiny size, so the call
        // must throw instead.
        Assert.Throws<OutOfMemoryException>(() => pool.Allocate(ulong.MaxValue));
    }

    [Fact]
    public void Dispose_UnmapsThePool()
    {
        var pool = new MmapMemoryManager(3 * PageSize, null);
        ulong start = (ulong)pool.Allocate(16);
        Assert.Equal(MemoryProtection.ExecuteReadWrite, PrivatePages.ProtectionOf((nint)start));

        pool.Dispose();

        // The first allocation is expected at the pool start, so no mapping may overlap the three
        // pages from there on.
        Assert.DoesNotContain(ProcMaps.Read(), m => m.Start < start + 3 * PageSize && start < m.End);
        Assert.Throws<ObjectDisposedException>(() => pool.Allocate(16));
    }

    [Fact]
    public void Constructor_RefusesAnEmptyPool()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new MmapMemoryManager(0, null));
        // The finalizer of the half-built pool must not fail.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }
}
