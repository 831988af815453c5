/*
 * Tests decoding of x64 jump-table switch dispatchers. Each test assembles a small dispatcher with
 * Iced, loads it into an executable CodeImage and fills the table once final addresses are known.
 * The built code is called through a delegate to confirm its behaviour, then SwitchDispatchDecoder
 * must report the same ranges, addresses and case blocks. BuildDirect builds the shared fixture
 * used by three of the tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Iced.Intel;
using NorlaRio.Core.Memory;
using NorlaRio.X64.Assembly.InstructionWalker;
using NorlaRio.X64.Assembly.Switches;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.X64;

public class SwitchDispatchDecoderTests
{
    /// <summary>
    /// Matches the assembled code, which reads its argument from EDI and returns in EAX, the System
    /// V integer argument and return registers.
    /// </summary>
    private delegate int Select(int value);

    /// <summary>
    /// Emits one five-byte MOV EAX, imm32 and a one-byte RET at the label, so every case block is
    /// six bytes long.
    /// </summary>
    private static void Case(Assembler a, ref Label label, int result)
    {
        a.Label(ref label);
        a.mov(eax, result);
        a.ret();
    }

    /// <summary>Writes each table entry as the distance from the LEA base to its case label.</summary>
    private static void FillTable(CodeImage image, Label table, Label entryBase, params Label[] targets)
    {
        // Entries are 32-bit, so entry i sits at table + 4*i; its value can be negative when the
        // target lies below the base.
        for (int i = 0; i < targets.Length; i++)
            Marshal.WriteInt32((nint)(image[table] + (ulong)i * 4), (int)(image[targets[i]] - image[entryBase]));
    }

    /// <summary>
    /// Cases 3..7 through a table of signed entries relative to the table itself: 3 -> 100, 4 -> 101,
    /// 5 and 7 -> 102, 6 and out of range -> -1.
    /// </summary>
    private static CodeImage BuildDirect(out Label function, out Label dispatch, out Label table, out Label[] cases)
    {
        var a = new Assembler(64);
        cases = new[] { a.CreateLabel(), a.CreateLabel(), a.CreateLabel(), a.CreateLabel() };
        Label fallback = cases[3];
        table = a.CreateLabel();
        // Subtracting 3 rebases the selector so index 0 is case 3. A selector of 2 becomes
        // 0xFFFFFFFF, which the unsigned JA below sends to the fallback together with everything
        // above 7.
        function = a.Mark(); a.sub(edi, 3);
        a.cmp(edi, 4);
        a.ja(fallback);
        a.lea(rdx, __[table]);
        // The 32-bit SUB zeroed the upper half of RDI, so RDI is a valid index here.
        a.movsxd(rax, __dword_ptr[rdx + rdi * 4]);
        a.add(rax, rdx);
        dispatch = a.Mark(); a.jmp(rax);
        Case(a, ref cases[0], 100);
        Case(a, ref cases[1], 101);
        Case(a, ref cases[2], 102);
        Case(a, ref cases[3], -1);
        a.int3();
        // Twenty zero bytes hold five entries, one per selector 3..7, written by FillTable after
        // assembly.
        a.Label(ref table); a.db(new byte[20]);
        var image = new CodeImage(a);
        // Passing the table as its own entry base gives table-relative entries; index 4 (case 7)
        // reuses cases[2], making that block shared.
        FillTable(image, table, table, cases[0], cases[1], cases[2], cases[3], cases[2]);
        return image;
    }

    [Fact]
    public void Decode_DirectSignedTable_GivesCasesSharedBlocksAndDefault()
    {
        using var image = BuildDirect(out Label function, out Label dispatch, out Label table, out Label[] cases);
        var select = image.Function<Select>(function);
        // 2 and 8 fall outside the bounds check and 6 is routed to the fallback, so all three
        // return -1.
        Assert.Equal(new[] { -1, 100, 101, 102, -1, 102, -1 }, new[] { 2, 3, 4, 5, 6, 7, 8 }.Select(v => select(v)));

        SwitchDispatch decoded = SwitchDispatchDecoder.Decode(image.Region, image[function]);

        Assert.Equal((SwitchTableLayout.Direct, SwitchTableEntryEncoding.SignedRelative32), (decoded.Layout, decoded.EntryEncoding));
        // The minimum comes from the subtracted 3 and the maximum from 3 + 4 = 7, giving five
        // selector values.
        Assert.Equal((3L, 7L, 5), (decoded.MinimumCaseValue, decoded.MaximumCaseValue, decoded.CaseCount));
        Assert.Equal(image[dispatch], decoded.DispatchAddress);
        Assert.Equal(image[table], decoded.TableAddress);
        Assert.Equal(image[table], decoded.EntryBaseAddress);
        Assert.Null(decoded.MappingTableAddress);
        Assert.Equal(image[cases[3]], decoded.DefaultTargetAddress);

        // The end is inferred from the last block: its ret.
        ulong end = image[cases[3]] + 6;
        Assert.Equal(end, decoded.FunctionEndAddressExclusive);
        // Blocks come out in address order, each ending where the next one starts.
        Assert.Equal(cases.Select(c => image[c]), decoded.Blocks.Select(b => b.StartAddress));
        Assert.Equal(cases.Skip(1).Select(c => image[c]).Append(end), decoded.Blocks.Select(b => b.EndAddressExclusive));
        Assert.Equal(new[] { 5L, 7L }, decoded.GetCase(7).CaseValues);
        Assert.True(decoded.GetCase(5).IsShared);
        // Case 6 points at the same code as the out-of-range path, so it resolves to the default
        // block itself.
        Assert.Same(decoded.DefaultBlock, decoded.GetCase(6));
        Assert.True(decoded.DefaultBlock.IsDefaultTarget);
        Assert.False(decoded.TryGetCase(8, out _));
        // 2 is below the minimum; GetCase throws where TryGetCase returns false.
        Assert.Throws<KeyNotFoundException>(() => decoded.GetCase(2));

        // JAE instead of JA leaves one selector value less: cases 3..6.
        Marshal.WriteByte((nint)image[function] + 6, 0x73);
        SwitchDispatch aboveOrEqual = SwitchDispatchDecoder.Decode(image.Region, image[function]);
        Assert.Equal((6L, 4), (aboveOrEqual.MaximumCaseValue, aboveOrEqual.CaseCount));
        // The patched bytes run live, so the native result changes along with the decoded range.
        Assert.Equal(-1, select(7));
    }

    [Fact]
    public void Decode_ByteMappedTable_WithAGivenFunctionEnd()
    {
        // MSVC style: LEA of the image base, a byte map selecting one of three unsigned entries.
        var a = new Assembler(64);
        // Data precedes the code: 16 filler bytes, then the entry table at offset 0x10, then the
        // map at 0x1C (16 + 12). These match the displacements used below.
        Label entryBase = a.Mark(); a.db(new byte[16]);
        // Twelve bytes hold three unsigned entries, for caseA, caseB and fallback in that order.
        Label table = a.Mark(); a.db(new byte[12]);
        Label map = a.Mark(); a.db(new byte[] { 0, 1, 1, 2, 0, 1 });
        Label caseA = a.CreateLabel(), caseB = a.CreateLabel(), fallback = a.CreateLabel();
        Label function = a.Mark(); a.cmp(edi, 5);
        a.ja(fallback);
        // Writing EAX zero-extends the selector into RAX for the byte-map index.
        a.mov(eax, edi);
        a.lea(rdx, __[entryBase]);
        a.movzx(eax, __byte_ptr[rdx + rax + 0x1C]);
        // The 32-bit load zero-extends the entry, which is why the decoder must report unsigned
        // entries here.
        a.mov(eax, __dword_ptr[rdx + rax * 4 + 0x10]);
        a.add(rax, rdx);
        a.jmp(rax);
        Case(a, ref caseA, 200);
        Case(a, ref caseB, 201);
        Case(a, ref fallback, -1);
        // The explicit end is placed at the first INT3 after the fallback's RET and handed to the
        // decoder as the function end.
        Label end = a.Mark(); a.int3();
        a.int3();
        using var image = new CodeImage(a);
        FillTable(image, table, entryBase, caseA, caseB, fallback);
        var select = image.Function<Select>(function);
        // Selector 6 exceeds the bound of 5 and takes the fallback, like the mapped value 3.
        Assert.Equal(new[] { 200, 201, 201, -1, 200, 201, -1 }, Enumerable.Range(0, 7).Select(v => select(v)));

        Assert.True(SwitchDispatchDecoder.TryDecode(image.Region, image[function], out SwitchDispatch? decoded, out string? error,
            new SwitchDispatchOptions { FunctionEndAddressExclusive = image[end] }));

        Assert.Null(error);
        Assert.Equal((SwitchTableLayout.ByteMapped, SwitchTableEntryEncoding.UnsignedRelative32), (decoded!.Layout, decoded.EntryEncoding));
        Assert.Equal((0L, 5L), (decoded.MinimumCaseValue, decoded.MaximumCaseValue));
        Assert.Equal((image[table], image[entryBase], image[map]), (decoded.TableAddress, decoded.EntryBaseAddress, decoded.MappingTableAddress!.Value));
        // Blocks group the selectors that share a map index: 0 and 4 to caseA, 1, 2 and 5 to
        // caseB, 3 to the fallback.
        Assert.Equal(new[] { new long[] { 0, 4 }, new long[] { 1, 2, 5 }, new long[] { 3 } }, decoded.Blocks.Select(b => b.CaseValues.ToArray()));
        Assert.Equal(image[end], decoded.Blocks[^1].EndAddressExclusive);
        Assert.Equal(image[fallback], decoded.DefaultBlock.StartAddress);
    }

    [Fact]
    public void TryDecode_RefusesWhatItCannotProve()
    {
        using var image = BuildDirect(out Label function, out _, out Label table, out Label[] cases);
        ulong address = image[function];
        // Asserts that TryDecode fails without producing a dispatch, and returns the error text
        // for comparison.
        string? Error(ScanRegion region, SwitchDispatchOptions? options = null)
        {
            Assert.False(SwitchDispatchDecoder.TryDecode(region, address, out SwitchDispatch? dispatch, out string? error, options));
            Assert.Null(dispatch);
            return error;
        }

        // The region starts one byte past the image start, so a search from that start lies
        // outside it and Decode throws instead of returning an error.
        var outside = Assert.Throws<NotSupportedException>(() => SwitchDispatchDecoder.Decode(ScanRegion.FromPointer((nint)image.Address + 1, 16), image.Address));
        Assert.Equal($"The switch search address 0x{image.Address:X16} lies outside the scan region.", outside.Message);
        // The region ends exactly where the table starts, so the dispatcher is found but entry 0
        // cannot be read.
        var withoutTable = ScanRegion.FromPointer((nint)image.Address, (int)(image[table] - image.Address));
        Assert.Equal("Jump-table entry 0 lies outside the scan region.", Error(withoutTable));
        Assert.Equal("The dispatcher describes 5 selector values, exceeding the configured limit of 4.",
            Error(image.Region, new SwitchDispatchOptions { MaxCaseCount = 4 }));
        // An exclusive end equal to the start of the fallback block excludes that target.
        Assert.Equal("The supplied or detected function end does not contain every switch target.",
            Error(image.Region, new SwitchDispatchOptions { FunctionEndAddressExclusive = image[cases[3]] }));
        Assert.Equal("FunctionEndAddressExclusive must be greater than the switch search address.",
            Error(image.Region, new SwitchDispatchOptions { FunctionEndAddressExclusive = address }));
        // With only one instruction of lookback from the JMP, the CMP/JA pair is out of reach.
        Assert.Equal("No supported unsigned bounds check was found for the jump-table selector.",
            Error(image.Region, new SwitchDispatchOptions { MaximumLookbackInstructions = 1 }));

        // Searching from the first case block finds only MOV/RET code, so no dispatcher is found.
        address = image[cases[0]];
        Assert.StartsWith("No supported x64 switch dispatcher was found within 4096 bytes", Error(image.Region));
        Assert.Throws<ArgumentOutOfRangeException>(() => SwitchDispatchDecoder.Decode(image.Region, address, new SwitchDispatchOptions { MaxSearchBytes = 0 }));
        Assert.Throws<ArgumentNullException>(() => SwitchDispatchDecoder.Decode(null!, address));
    }

    [Fact]
    public void CaseBlock_CreateWalker_StopsAtTheCaseEnd()
    {
        using var image = BuildDirect(out Label function, out _, out _, out Label[] cases);
        // Case 4 is cases[1], which loads 101 and ends where cases[2] begins.
        SwitchCaseBlock block = SwitchDispatchDecoder.Decode(image.Region, image[function]).GetCase(4);
        var config = new InstructionWalkerConfig
        {
            WalkRules = new[] { InstructionWalkRule.FindAndExtract(InstructionWalkerHelpers.IsMov, InstructionWalkerHelpers.ExtractImmediate) },
            EndAddressExclusive = image[cases[3]],
        };

        var walker = block.CreateWalker(config);
        Assert.True(walker.TryWalk(out int value));
        Assert.Equal(101, value);
        // The block's own end precedes cases[2]'s MOV, so the second walk finds nothing even
        // though the configured end is further on.
        Assert.False(walker.TryWalk(out int _));
        // CreateWalker leaves the caller's configuration unchanged.
        Assert.Equal(image[cases[3]], config.EndAddressExclusive);

        // A tighter configured end wins; one at or before the case start is refused.
        config.EndAddressExclusive = block.StartAddress + 5;
        // Five bytes cover only the MOV, so the walker sees just that one instruction.
        Assert.Single(block.CreateWalker(config).Instructions);
        config.EndAddressExclusive = block.StartAddress;
        Assert.Throws<ArgumentOutOfRangeException>(() => block.CreateWalker(config));
    }
}
