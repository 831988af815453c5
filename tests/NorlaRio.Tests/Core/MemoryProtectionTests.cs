using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using Iced.Intel;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Platform;
using static NorlaRio.Core.Memory.MemoryProtection;

namespace NorlaRio.Tests.Core;

public class MemoryProtectionTests
{
    // B8 78 56 34 12: five bytes.
    private static readonly Instruction MovEax = Instruction.Create(Iced.Intel.Code.Mov_r32_imm32, Register.EAX, 0x12345678);

    [Fact]
    public unsafe void CodePatch_WritesIntoAReadExecutePageAndLeavesItReadExecute()
    {
        using var pages = new PrivatePages();
        pages.Protect(0, ExecuteRead);

        CodePatch.Write((ulong)pages.Base + 8, [0x90, 0xC3]);

        Assert.Equal([0x90, 0xC3], new ReadOnlySpan<byte>(pages.Bytes + 8, 2).ToArray());
        Assert.Equal(ExecuteRead, PrivatePages.ProtectionOf(pages.Base));
    }

    [Fact]
    public unsafe void CodePatch_AcrossTwoPagesRestoresTheProtectionOfEach()
    {
        using var pages = new PrivatePages(2);
        pages.Protect(0, ExecuteRead);
        pages.Protect(1, Read);

        CodePatch.Write((ulong)pages.Page(1) - 2, [1, 2, 3, 4]);

        Assert.Equal([1, 2, 3, 4], new ReadOnlySpan<byte>((byte*)pages.Page(1) - 2, 4).ToArray());
        Assert.Equal(ExecuteRead, PrivatePages.ProtectionOf(pages.Page(0)));
        Assert.Equal(Read, PrivatePages.ProtectionOf(pages.Page(1)));
    }

    [Fact]
    public void CodePatch_RefusesAnUnmappedRange()
    {
        // Below vm.mmap_min_addr nothing is ever mapped.
        Assert.Throws<InvalidOperationException>(() => CodePatch.Write(0x1000, [0x90]));
    }

    [Theory]
    [InlineData(ReadWrite | Guard, 0x104u)]
    [InlineData(ExecuteRead | ControlFlowGuard, 0x40000020u)]
    [InlineData(ExecuteWriteCopy | NoCache | WriteCombine, 0x680u)]
    [InlineData(NoAccess, 0x01u)]
    public void MemoryProtectionConverter_Win32Values(MemoryProtection protection, uint win32)
    {
        Assert.Equal(win32, MemoryProtectionConverter.ToWin32(protection));
        Assert.Equal(protection, MemoryProtectionConverter.FromWin32(win32));
    }

    [Fact]
    public void MemoryProtectionConverter_RoundTripsEveryBaseValue()
    {
        MemoryProtection[] bases = [NoAccess, Read, ReadWrite, WriteCopy, Execute, ExecuteRead, ExecuteReadWrite, ExecuteWriteCopy];
        foreach (var baseValue in bases)
        {
            foreach (var modifier in new[] { NoAccess, Guard, NoCache, WriteCombine, ControlFlowGuard })
                Assert.Equal(baseValue | modifier, MemoryProtectionConverter.FromWin32(MemoryProtectionConverter.ToWin32(baseValue | modifier)));

            // POSIX drops the modifiers and reads WriteCopy back as Write.
            var posix = MemoryProtectionConverter.ToPosix(baseValue | Guard);
            Assert.Equal(baseValue.ToPosixProtection(), posix);
            Assert.Equal(baseValue == WriteCopy ? Write : baseValue == ExecuteWriteCopy ? Execute | Write : baseValue,
                MemoryProtectionConverter.FromPosix(posix));
        }

        // Combinations the switches do not list become PAGE_NOACCESS, and back NoAccess.
        Assert.Equal(0x01u, MemoryProtectionConverter.ToWin32(Write));
        Assert.Equal(NoAccess, MemoryProtectionConverter.FromWin32(0x03));
    }

    [Fact]
    public unsafe void OSMemoryCodeWriter_EncodesIntoAReadExecutePageAndDropsBytesPastLength()
    {
        using var pages = new PrivatePages();
        pages.Protect(0, ExecuteRead);

        using (var writer = new OSMemoryCodeWriter(pages.Bytes, 5))
        {
            var encoder = Iced.Intel.Encoder.Create(64, writer);
            encoder.Encode(MovEax, (ulong)pages.Base);
            encoder.Encode(Instruction.Create(Iced.Intel.Code.Retnq), (ulong)pages.Base + 5);
            Assert.Equal(5, writer.Written);
        }

        Assert.Equal(ExecuteRead, PrivatePages.ProtectionOf(pages.Base));
        Assert.Equal(0, pages.Bytes[5]);
        var decoder = Decoder.Create(64, new MemoryCodeReader(pages.Bytes, 5), (ulong)pages.Base);
        Assert.Equal(MovEax, decoder.Decode());
        // The reader gives -1 past its length.
        decoder.Decode();
        Assert.Equal(DecoderError.NoMoreBytes, decoder.LastError);

        // A managed array stays where the writer points while the heap is compacted.
        var array = new byte[8];
        using (var writer = new OSMemoryCodeWriter(array))
        {
            GC.Collect(2, GCCollectionMode.Forced, true, true);
            Iced.Intel.Encoder.Create(64, writer).Encode(MovEax, 0);
        }
        Assert.Equal([0xB8, 0x78, 0x56, 0x34, 0x12, 0, 0, 0], array);

        // A read-only file mapping cannot be opened for writing, so the writer is refused.
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[16]);
        using (var file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read))
        using (var view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
        {
            byte* mapped = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref mapped);
            Assert.Throws<InvalidOperationException>(() => new OSMemoryCodeWriter(mapped, 5));
            view.SafeMemoryMappedViewHandle.ReleasePointer();
        }
        File.Delete(path);
    }

    [Fact]
    public unsafe void RawMemoryCodeWriter_EncodesIntoWritableMemoryAndDropsBytesPastLength()
    {
        using var pages = new PrivatePages();
        var writer = new RawMemoryCodeWriter(pages.Bytes, 3);

        Iced.Intel.Encoder.Create(64, writer).Encode(MovEax, (ulong)pages.Base);

        Assert.Equal(3, writer.Written);
        Assert.Equal([0xB8, 0x78, 0x56, 0x00], new ReadOnlySpan<byte>(pages.Bytes, 4).ToArray());

        // A managed array stays where the writer points while the heap is compacted.
        var array = new byte[4];
        writer = new RawMemoryCodeWriter(array);
        GC.Collect(2, GCCollectionMode.Forced, true, true);
        Iced.Intel.Encoder.Create(64, writer).Encode(MovEax, 0);
        Assert.Equal([0xB8, 0x78, 0x56, 0x34], array);
    }
}
