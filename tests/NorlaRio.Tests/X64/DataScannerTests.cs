/*
 * Builds one image of small functions with known encodings and checks DataScanner against it. The
 * tests cover moving a cursor with Scan, Advance and At; reading targets and operands at the
 * cursor; turning matches into managed sites that rewrite immediates and displacements; and
 * serving scans from an AOB cache file. Build returns a Layout of labels, so each expected address
 * comes from the image indexer rather than from fixed offsets. Each test builds its own image, and
 * every managed site is disposed to check that the original value comes back.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Iced.Intel;
using NorlaRio.Core.Memory.Scanners;
using NorlaRio.X64.Assembly.Stateful;
using NorlaRio.X64.Memory.Scanners;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.X64;

public unsafe class DataScannerTests
{
    /// <summary>
    /// The delegates fit the assembled code: two ints in edi and esi, no argument, or one pointer
    /// in rdi, each returning eax.
    /// </summary>
    private delegate int AddInts(int a, int b);
    private delegate int ReturnInt();
    private delegate int LoadInt(int* cells);

    private sealed class Layout
    {
        public Label Add, Caller, RipLoad, Over, AnswerA, AnswerB, LoadA, LoadB, Cell;
    }

    private static CodeImage Build(out Layout l)
    {
        var a = new Assembler(64);
        l = new Layout { Cell = a.CreateLabel(), Over = a.CreateLabel() };
        // lea eax, [rdi + rsi] returns a + b, so the call target read later can be invoked as
        // AddInts.
        l.Add = a.Mark(); a.lea(eax, __[rdi + rsi]);
        a.ret();
        a.int3();
        // The mov ecx is 5 bytes, so scanning its bytes with offset 5 lands on RipLoad.
        l.Caller = a.Mark(); a.mov(ecx, 0x11223344);            // B9 44 33 22 11
        // RipLoad is 6 bytes, so Advance(6) from it reaches the call; the call is 5 bytes, so
        // Advance(5) then reaches the jmp.
        l.RipLoad = a.Mark(); a.mov(eax, __dword_ptr[l.Cell]);  // 8B 05 rel32
        a.call(l.Add);                                          // E8 rel32
        // The jmp goes to the very next instruction, and its target is read as an unconditional
        // branch.
        a.jmp(l.Over);
        a.Label(ref l.Over); a.mov(edx, __dword_ptr[rcx + 0x40]); // 8B 51 40
        a.ret();
        a.int3();
        // AnswerA and AnswerB share their first five bytes, so "B8 77 77 00 00" matches both while
        // the sixth byte tells them apart. AnswerB returns one more than its immediate.
        l.AnswerA = a.Mark(); a.mov(eax, 0x7777);               // B8 77 77 00 00 C3
        a.ret();
        l.AnswerB = a.Mark(); a.mov(eax, 0x7777);               // B8 77 77 00 00 05 01 00 00 00 C3
        a.add(eax, 1);
        a.ret();
        // Both loads read cells[4] through the disp8 0x10, since 0x10 / 4 = 4, and LoadB adds 1.
        l.LoadA = a.Mark(); a.mov(eax, __dword_ptr[rdi + 0x10]); // 8B 47 10 C3
        a.ret();
        l.LoadB = a.Mark(); a.mov(eax, __dword_ptr[rdi + 0x10]); // 8B 47 10 05 01 00 00 00 C3
        a.add(eax, 1);
        a.ret();
        // Cell is the dword the RIP-relative load reads.
        a.Label(ref l.Cell); a.dd(0x1234);
        return new CodeImage(a);
    }

    [Fact]
    public void Scan_MovesTheCursorAndReadsWhatItPointsAt()
    {
        using var image = Build(out Layout l);
        // Scan moves the scanner's own cursor and returns the same scanner, so calls chain.
        var scanner = DataScanner.Create(image.Region);

        Assert.Same(scanner, scanner.Scan("B9 44 33 22 11", 5));
        Assert.True(scanner.Found);
        Assert.Equal(image[l.RipLoad], scanner.CurrentAddress);
        Assert.Equal((long)(image[l.RipLoad] - image.Address), scanner.CurrentOffset);
        Assert.True(scanner.TryReadRelativeAddress(out ulong cell));
        Assert.Equal(image[l.Cell], cell);

        Assert.True(scanner.Advance(6).TryGetFunction(out AddInts add));
        Assert.Equal(42, add(20, 22));
        // Without a flow-control kind the jmp is refused; asking for UnconditionalBranch reads its
        // target.
        Assert.False(scanner.Advance(5).TryReadFlowControlTarget(out _));
        Assert.True(scanner.TryReadFlowControlTarget(out ulong over, FlowControl.UnconditionalBranch));
        Assert.Equal(image[l.Over], over);

        Assert.True(scanner.At(over).TryReadDisplacement(out ulong displacement));
        Assert.Equal(0x40UL, displacement);
        // Operand 0 of mov edx, [rcx + 0x40] is a register, so it has no displacement.
        Assert.False(scanner.TryReadDisplacement(out _, operandIndex: 0));
        // The match is at RipLoad, and the offset -5 moves back onto the mov ecx.
        Assert.Equal(image[l.Caller], scanner.Scan("8B 05", -5).CurrentAddress);

        Assert.Equal(new[] { image[l.AnswerA], image[l.AnswerB] }, scanner.ScanAll("B8 77 77 00 00"));
        // The offset 1 moves each match onto its immediate, and limit 1 stops after the first
        // match.
        Assert.Equal(new[] { image[l.AnswerA] + 1 }, scanner.ScanAll("B8 77 77 00 00", 1, limit: 1));
        // ScanAll leaves the cursor where the last Scan put it.
        Assert.Equal(image[l.Caller], scanner.CurrentAddress);
    }

    [Fact]
    public void ManagedSites_FromScans_PatchTheCodeThatIsCalled()
    {
        using var image = Build(out Layout l);
        var scanner = DataScanner.Create(image.Region);
        ReturnInt answerA = image.Function<ReturnInt>(l.AnswerA), answerB = image.Function<ReturnInt>(l.AnswerB);
        LoadInt loadA = image.Function<LoadInt>(l.LoadA), loadB = image.Function<LoadInt>(l.LoadB);
        int* cells = stackalloc int[16];
        for (int i = 0; i < 16; i++)
            cells[i] = 100 + i;

        // "B8 77 77 00 00 C3" matches only AnswerA. Operand 1 is the imm32, and the site's
        // description defaults to the pattern.
        Assert.True(scanner.Scan("B8 77 77 00 00 C3").TryGetManagedImmediate(out ManagedAssemblyImmediate<int>? immediate, operand: 1));
        Assert.Equal("B8 77 77 00 00 C3", immediate!.Description);
        immediate.SetValue(5);
        Assert.Equal(5, answerA());
        immediate.Dispose();
        Assert.Equal(0x7777, answerA());

        Assert.True(scanner.Scan("8B 47 10 C3").TryGetManagedDisplacement(out ManagedAssemblyDisplacement<int>? displacement, operand: 1, name: "load"));
        Assert.Equal("load", displacement!.Description);
        // A displacement of 0x20 makes LoadA read cells[8] = 108; disposing restores 0x10 and
        // cells[4] = 104.
        displacement.SetValue(0x20);
        Assert.Equal(108, loadA(cells));
        displacement.Dispose();
        Assert.Equal(104, loadA(cells));

        // Patterns and operand indexes pair up by position. One value goes to both sites, so
        // AnswerB returns 9 + 1 = 10.
        Assert.True(scanner.TryGetMultiManagedImmediate(new[] { "B8 77 77 00 00 C3", "B8 77 77 00 00 05" }, new[] { 1, 1 },
            out ManagedAssemblyMultiValue<int>? immediates));
        immediates!.SetValue(9);
        Assert.Equal((9, 10), (answerA(), answerB()));
        immediates.Dispose();
        Assert.Equal((0x7777, 0x7778), (answerA(), answerB()));

        Assert.True(scanner.TryGetMultiManagedDisplacement(new[] { "8B 47 10 C3", "8B 47 10 05" }, new[] { 1, 1 },
            out ManagedAssemblyMultiValue<int>? displacements));
        // A displacement of 8 reads cells[2] = 102, and LoadB adds 1 to give 103.
        displacements!.SetValue(8);
        Assert.Equal((102, 103), (loadA(cells), loadB(cells)));
        displacements.Dispose();
        Assert.Equal((104, 105), (loadA(cells), loadB(cells)));

        // Every match of the pattern becomes a site described by its address as 0x and 16 hex
        // digits; Sites[1] is AnswerB.
        Assert.True(scanner.TryGetMultiFromPattern("B8 77 77 00 00", out ManagedAssemblyMultiValue<int>? everyMatch, operand: 1));
        Assert.Equal("B8 77 77 00 00", everyMatch!.Description);
        Assert.Equal($"0x{image[l.AnswerB]:X16}", everyMatch.Sites[1].Description);
        everyMatch.SetValue(3);
        Assert.Equal((3, 4), (answerA(), answerB()));
        everyMatch.Dispose();
        Assert.Equal((0x7777, 0x7778), (answerA(), answerB()));
    }

    [Fact]
    public void Readers_RefuseAfterAFailedScanAndOnUnfitInstructions()
    {
        using var image = Build(out Layout l);
        var scanner = DataScanner.Create(image.Region);

        // After a failed scan, Advance does not bring the cursor back: address and offset read 0,
        // and every reader returns false.
        scanner.Scan("DE AD BE EF 01 02 03", 4).Advance(8);
        Assert.False(scanner.Found);
        Assert.Equal((0UL, 0L), (scanner.CurrentAddress, scanner.CurrentOffset));
        Assert.False(scanner.TryReadFlowControlTarget(out _));
        Assert.False(scanner.TryGetFunction(out AddInts _));
        Assert.False(scanner.TryReadRelativeAddress(out _));
        Assert.False(scanner.TryReadDisplacement(out _));
        Assert.False(scanner.TryGetManagedImmediate(out ManagedAssemblyImmediate<int>? _));
        Assert.False(scanner.TryGetManagedDisplacement(out ManagedAssemblyDisplacement<int>? _));
        // Address 0 lies outside the region, so At does not find it.
        Assert.False(scanner.At(0).Found);
        Assert.False(scanner.TryGetMultiFromPattern("DE AD BE EF", out ManagedAssemblyMultiValue<int>? _));
        // One missing pattern fails the whole multi-site request.
        Assert.False(scanner.TryGetMultiManagedImmediate(new[] { "B8 77 77 00 00 C3", "DE AD BE EF" }, new[] { 1, 1 },
            out ManagedAssemblyMultiValue<int>? _));
        // One pattern with two operand indexes is refused.
        Assert.False(scanner.TryGetMultiManagedDisplacement(new[] { "8B 47 10 C3" }, new[] { 1, 1 },
            out ManagedAssemblyMultiValue<int>? _));
        Assert.Throws<ArgumentNullException>(() => scanner.TryGetMultiManagedImmediate(null!, new[] { 1 }, out ManagedAssemblyMultiValue<int>? _));

        // Found, but the instruction has no such operand.
        scanner.At(image[l.AnswerA]);
        // At AnswerA, operand 0 is eax and operand 1 is an immediate, so neither an immediate at 0
        // nor a displacement at 1 is found.
        Assert.False(scanner.TryGetManagedImmediate(out ManagedAssemblyImmediate<int>? _, operand: 0));
        Assert.False(scanner.TryGetManagedDisplacement(out ManagedAssemblyDisplacement<int>? _, operand: 1));
        Assert.False(scanner.TryReadRelativeAddress(out _));
        // The loads' operand 1 is a memory operand, not an immediate, so no sites are made.
        Assert.False(scanner.TryGetMultiFromPattern("8B 47 10", out ManagedAssemblyMultiValue<int>? _, operand: 1));
        // The refused calls left AnswerA's code unchanged.
        Assert.Equal(0x7777, image.Function<ReturnInt>(l.AnswerA)());
    }

    [Fact]
    public void Scan_WithAnAobCache_ServesRecordedOffsetsWithoutRescanning()
    {
        string path = Path.Combine(Path.GetTempPath(), $"norlario-aob-{Guid.NewGuid():N}.json");
        try
        {
            using var image = Build(out Layout l);
            var cache = new AobCacheOptions(path);
            var first = DataScanner.Create(image.Region, null, cache);
            Assert.Equal(image[l.Caller], first.Scan("B9 44 33 22 11").CurrentAddress);
            Assert.Equal(2, first.ScanAll("B8 77 77 00 00").Count);
            // The missing pattern is scanned once with the cache on, and it stays not found for
            // the cached scanner below.
            Assert.False(first.Scan("DE AD BE EF").Found);
            Assert.True(File.Exists(path));

            // With the bytes broken, a scanner over the same cache still answers from it; a plain one does not.
            Marshal.WriteByte((nint)image[l.Caller], 0x90);
            Marshal.WriteByte((nint)image[l.AnswerB], 0x90);
            var cached = DataScanner.Create(image.Region, null, cache);
            // The cached scanner returns the recorded match with offset 2 applied, giving Caller +
            // 2, even though the bytes no longer match.
            Assert.Equal(image[l.Caller] + 2, cached.Scan("B9 44 33 22 11", 2).CurrentAddress);
            // Both recorded ScanAll matches come back with offset 1 applied, including the broken
            // AnswerB.
            Assert.Equal(new[] { image[l.AnswerA] + 1, image[l.AnswerB] + 1 }, cached.ScanAll("B8 77 77 00 00", 1));
            Assert.False(cached.Scan("DE AD BE EF").Found);
            // Plain scanners see the bytes as they are now: the mov ecx no longer matches, and
            // only AnswerA does.
            Assert.False(DataScanner.Create(image.Region).Scan("B9 44 33 22 11").Found);
            Assert.Single(DataScanner.Create(image.Region).ScanAll("B8 77 77 00 00"));
            // A null cache options object is refused rather than treated as having no cache.
            Assert.Throws<ArgumentNullException>(() => DataScanner.Create(image.Region, null, null!));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
