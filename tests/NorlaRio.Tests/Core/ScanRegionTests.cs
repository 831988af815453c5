/*
 * Builds just enough of a PE header in private pages to test ScanRegion. FromModule sizes the
 * region by SizeOfImage and refuses a missing MZ, a missing PE signature or a zero size.
 * FromPointer and FromMemory view live bytes, while Copy snapshots them. ToAddress and ToOffset
 * convert between offsets and addresses, negative offsets included.
 */
using System;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Memory.Scanners;

namespace NorlaRio.Tests.Core;

public class ScanRegionTests
{
    private const int PeOffset = 0x80;
    private const int SizeOfImage = 0x300;

    [Fact]
    public unsafe void FromModule_CoversTheImageAndOffsetsAreRvas()
    {
        using var pages = new PrivatePages();
        WriteHeaders(pages.Bytes);
        new Span<byte>(pages.Bytes + 0x123, 3).Fill(0xAB);

        using var region = ScanRegion.FromModule(pages.Base);

        Assert.Equal(SizeOfImage, region.Length);
        long offset = MultiPatternScanner.FindFirst(region.Span, CompiledPattern.Parse("AB AB AB"));
        Assert.Equal(0x123, offset);
        // ToAddress adds the offset to the base, so a scan offset is also an RVA.
        Assert.Equal((ulong)pages.Base + 0x123, region.ToAddress(offset));
        Assert.Equal(offset, region.ToOffset(region.ToAddress(offset)));
    }

    [Theory]
    [InlineData(0)]                     // no MZ
    [InlineData(PeOffset)]              // no PE signature
    [InlineData(PeOffset + 24 + 0x38)]  // SizeOfImage 0
    public unsafe void FromModule_RefusesABadHeader(int clearedAt)
    {
        using var pages = new PrivatePages();
        WriteHeaders(pages.Bytes);
        *(int*)(pages.Bytes + clearedAt) = 0;

        Assert.Throws<BadImageFormatException>(() => ScanRegion.FromModule(pages.Base));
    }

    [Fact]
    public unsafe void FromPointerAndFromMemory_ReadLiveBytes_CopyDoesNot()
    {
        using var pages = new PrivatePages();
        byte[] buffer = new byte[16];
        using var pointer = ScanRegion.FromPointer(pages.Base, 16);
        using var memory = ScanRegion.FromMemory(buffer, 0x1000);
        using var copy = ScanRegion.Copy(buffer, 0x1000);

        // This is written after the three regions exist: the two views see the byte, while the
        // copy made earlier still holds 0.
        pages.Bytes[5] = 0x77;
        buffer[5] = 0x77;

        Assert.Equal((ulong)pages.Base, pointer.BaseAddress);
        Assert.Equal(0x77, pointer.Span[5]);
        Assert.Equal(0x77, memory.Span[5]);
        Assert.Equal(0, copy.Span[5]);
        Assert.Throws<ArgumentNullException>(() => ScanRegion.FromPointer(IntPtr.Zero, 16));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScanRegion.FromPointer(pages.Base, 0));
    }

    [Fact]
    public void ToAddressAndToOffset_HandleAddressesBelowTheBase()
    {
        var region = ScanRegion.FromMemory(new byte[4], 0x1000);

        // 0x1000 - 0x10 = 0xFF0, and ToOffset turns 0xFF0 back into -0x10.
        Assert.Equal(0xFF0UL, region.ToAddress(-0x10));
        Assert.Equal(-0x10, region.ToOffset(0xFF0));
        // With base ulong.MaxValue, address 0 lies almost 2^64 below it, an offset no long can
        // hold.
        Assert.Throws<OverflowException>(() => ScanRegion.FromMemory(new byte[4], ulong.MaxValue).ToOffset(0));
    }

    /// <summary>
    /// The PE offset sits at 0x3C. SizeOfImage lies 24 bytes past it (a 4-byte signature plus the
    /// 20-byte file header), then 0x38 into the optional header.
    /// </summary>
    private static unsafe void WriteHeaders(byte* image)
    {
        image[0] = (byte)'M';
        image[1] = (byte)'Z';
        *(int*)(image + 0x3C) = PeOffset;
        *(uint*)(image + PeOffset) = 0x00004550; // "PE\0\0"
        *(int*)(image + PeOffset + 24 + 0x38) = SizeOfImage;
    }
}
