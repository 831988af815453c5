/*
 * Checks InstructionWalker, which decodes x64 instructions from a start address and runs a list of
 * InstructionWalkRules over them; a rule matches by predicate, can skip instructions or start from
 * the end, and can extract a value. A rule without an extractor that matches a direct call leads
 * the walk into the callee; otherwise the next rule goes on after the match. TryWalk resumes after
 * each hit until it returns false, Reset replays the cached decode and Invalidate decodes again.
 * Extract and Matches take a rule of their own, and the last test pins down each helper predicate
 * and extractor.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Iced.Intel;
using NorlaRio.X64.Assembly.InstructionWalker;
using NorlaRio.X64.Memory.Scanners;
using static Iced.Intel.AssemblerRegisters;
using static NorlaRio.X64.Assembly.InstructionWalker.InstructionWalkerHelpers;
using Walker = NorlaRio.X64.Assembly.InstructionWalker.InstructionWalker;

namespace NorlaRio.Tests.X64;

public class InstructionWalkerTests
{
    /// <summary>
    /// Yields the immediate of each mov; from start in Build that gives 1, 2 and 3, while the
    /// callee's 0x51 is only reached when an earlier rule follows the call.
    /// </summary>
    private static readonly InstructionWalkRule MovImmediate = InstructionWalkRule.FindAndExtract(IsMov, ExtractImmediate);

    /// <summary>callee: mov eax, 0x51; ret. start: mov ecx, 1; mov edx, 2; call callee; mov r8d, 3; ret.</summary>
    private static CodeImage Build(out Label callee, out Label start, out Label call)
    {
        var a = new Assembler(64);
        callee = a.Mark(); a.mov(eax, 0x51);
        a.ret();
        a.int3();
        start = a.Mark(); a.mov(ecx, 1);
        a.mov(edx, 2);
        call = a.Mark(); a.call(callee);
        a.mov(r8d, 3);
        a.ret();
        a.int3();
        return new CodeImage(a);
    }

    private static InstructionWalkerConfig Rules(params InstructionWalkRule[] rules) => new() { WalkRules = rules };

    /// <summary>
    /// Collects hits until TryWalk first returns false.
    /// </summary>
    private static int[] WalkAll(Walker walker)
    {
        var values = new System.Collections.Generic.List<int>();
        while (walker.TryWalk(out int value))
            values.Add(value);
        return values.ToArray();
    }

    [Fact]
    public void TryWalk_SingleRule_ResumesHitAfterHitFromTheScannerPosition()
    {
        using var image = Build(out _, out Label start, out _);
        var scanner = DataScanner.Create(image.Region).Scan("B9 01 00 00 00");
        // The walker takes the scanner's position when it is created; the later scan moves the
        // scanner but not StartAddress, as the next check shows.
        Walker walker = scanner.CreateWalker(Rules(MovImmediate));
        scanner.Scan("B8 51 00 00 00");

        Assert.Equal(image[start], walker.StartAddress);
        Assert.Equal(new[] { 1, 2, 3 }, WalkAll(walker));
        Assert.False(walker.TryWalk(out int _));

        // Reset keeps the decoded instructions; Invalidate decodes the patched bytes again.
        Marshal.WriteByte((nint)image[start] + 1, 9);
        walker.Reset();
        Assert.True(walker.TryWalk(out int cached));
        Assert.Equal(1, cached);
        walker.Invalidate();
        // Writing 9 to the byte after B9 changed the immediate of mov ecx, so the fresh decode
        // yields 9 first.
        Assert.Equal(new[] { 9, 2, 3 }, WalkAll(walker));
    }

    [Fact]
    public void TryWalk_SingleRule_EndModeSkipsAndContexts()
    {
        using var image = Build(out Label callee, out Label start, out Label call);
        ulong address = image[start];

        // End mode anchors at the first INT3 and walks backwards.
        var fromEnd = InstructionWalkRule.FindAndExtract(IsMov, ExtractImmediate, -1, InstructionWalkerStartMode.End);
        // Skip -1 lands on the ret just before the INT3, and the search then runs backwards
        // through the movs: 3, 2, 1.
        Assert.Equal(new[] { 3, 2, 1 }, WalkAll(new Walker(address, Rules(fromEnd))));
        // Counting back from the INT3 (ret, mov r8d, call, mov edx), -4 lands on mov edx, 2, and
        // the walk then goes on backwards to mov ecx, 1.
        Assert.Equal(new[] { 2, 1 }, WalkAll(new Walker(address, Rules(InstructionWalkRule.SkipAndExtract(-4, ExtractImmediate, InstructionWalkerStartMode.End)))));
        // Skipping 3 from start passes mov ecx, mov edx and the call, so only mov r8d, 3 is left.
        Assert.Equal(new[] { 3 }, WalkAll(new Walker(address, Rules(InstructionWalkRule.FindAndExtract(IsMov, ExtractImmediate, skip: 3)))));

        // A rejected extraction moves on to the next instruction.
        Assert.True(new Walker(address, Rules(InstructionWalkRule.SkipAndExtract(0, ExtractBranchTarget))).TryWalk(out ulong target));
        Assert.Equal(image[callee], target);

        // A lone rule with only a predicate yields no value, and an empty rule list yields nothing
        // either.
        Assert.False(new Walker(address, Rules(new InstructionWalkRule { Predicate = IsCall })).TryWalk(out int _));
        Assert.False(new Walker(address, Rules()).TryWalk(out int _));
        // float is not an extractable type, and a null config is refused at construction.
        Assert.Throws<NotSupportedException>(() => new Walker(address, Rules(MovImmediate)).TryWalk(out float _));
        Assert.Throws<ArgumentNullException>(() => new Walker(address, null!));

        var contextWalker = new Walker(address, Rules(new InstructionWalkRule { Predicate = IsCall }));
        // TryWalkContext returns the matching instruction itself; start holds one call, so a
        // second try fails.
        Assert.True(contextWalker.TryWalkContext(out InstructionWalkContext context));
        Assert.Equal(image[call], context.Address);
        Assert.Equal(Mnemonic.Call, context.Instruction.Mnemonic);
        Assert.False(contextWalker.TryWalkContext(out _));
        // Two mov rules in a row give TryWalkContext no result.
        Assert.False(new Walker(address, Rules(MovImmediate, MovImmediate)).TryWalkContext(out _));
    }

    [Fact]
    public void TryWalk_MultiRule_FollowsADirectCallIntoTheCallee()
    {
        using var image = Build(out _, out Label start, out _);
        ulong address = image[start];
        var followCall = new InstructionWalkRule { Predicate = IsCall };

        // followCall leads into the callee, where MovImmediate finds mov eax, 0x51; the walk
        // yields only that one value, and Reset makes the same walk produce it again.
        var walker = new Walker(address, Rules(followCall, MovImmediate));
        Assert.True(walker.TryWalk(out int value));
        Assert.Equal(0x51, value);
        Assert.False(walker.TryWalk(out int _));
        walker.Reset();
        Assert.True(walker.TryWalk(out value));
        Assert.Equal(0x51, value);

        // A rule without extractor carries on after its match when that is no call.
        var afterMov = new InstructionWalkRule { Predicate = IsMov };
        // afterMov matches mov ecx, 1, so the zero skip starts at mov edx, 2.
        Assert.True(new Walker(address, Rules(afterMov, InstructionWalkRule.SkipAndExtract(0, ExtractImmediate))).TryWalk(out value));
        Assert.Equal(2, value);

        // Each of these yields nothing: the callee holds no second call and no lea, skipping one
        // instruction in the callee passes its only mov, and a skip of 40 exceeds the six
        // instructions decoded from start.
        Assert.False(new Walker(address, Rules(followCall, followCall)).TryWalk(out int _));
        Assert.False(new Walker(address, Rules(followCall, InstructionWalkRule.FindAndExtract(IsLea, ExtractImmediate))).TryWalk(out int _));
        Assert.False(new Walker(address, Rules(followCall, InstructionWalkRule.SkipAndExtract(1, ExtractImmediate))).TryWalk(out int _));
        Assert.False(new Walker(address, Rules(InstructionWalkRule.SkipAndExtract(40, ExtractImmediate), MovImmediate)).TryWalk(out int _));
    }

    [Fact]
    public void MatchesAndExtract_YieldEveryHitInWalkOrder()
    {
        using var image = Build(out _, out Label start, out _);
        // The walker's own rule list is empty; Extract and Matches run the rule they are given.
        var walker = new Walker(image[start], Rules());

        Assert.Equal(new[] { 1, 2, 3 }, walker.Extract<int>(MovImmediate).ToArray());
        Assert.Equal(new[] { 3, 2, 1 },
            walker.Extract<int>(InstructionWalkRule.FindAndExtract(IsMov, ExtractImmediate, 0, InstructionWalkerStartMode.End)).ToArray());
        Assert.Equal(walker.Instructions.Where(IsMov).Select(i => i.IP),
            walker.Matches(new InstructionWalkRule { Predicate = IsMov }).Select(c => c.Address));
        // A rule with no predicate matches every decoded instruction: mov, mov, call, mov, ret and
        // INT3 make 6.
        Assert.Equal(6, walker.Matches(new InstructionWalkRule()).Count());

        // Both sequences are lazy: the missing extractor and the null rule only throw once ToArray
        // enumerates them.
        var noExtractor = walker.Extract<int>(new InstructionWalkRule { Predicate = IsMov });
        Assert.Throws<ArgumentException>(() => noExtractor.ToArray());
        var noRule = walker.Matches(null!);
        Assert.Throws<ArgumentNullException>(() => noRule.ToArray());
    }

    [Fact]
    public void Helpers_MatchAndExtractWhatTheirCommentsState()
    {
        var a = new Assembler(64);
        Label cell = a.CreateLabel(), last = a.CreateLabel();
        a.movsxd(rax, ecx);
        a.lea(rdx, __[cell]);
        a.imul(eax, __dword_ptr[rcx + 0x18], 3);
        a.mov(eax, __dword_ptr[0x1000]);
        a.mov(ecx, __dword_ptr[rcx]);
        a.call(last);
        a.jmp(rax);
        a.Label(ref last); a.ret();
        a.int3();
        a.Label(ref cell); a.dd(0);
        using var image = new CodeImage(a);
        // i[0] to i[7] are movsxd, lea, imul, mov from an absolute address, mov from [rcx], call,
        // jmp rax and ret.
        Instruction[] i = new Walker(image.Address, Rules()).Instructions.ToArray();
        ExtractionResult Ok(ulong value) => ExtractionResult.Succeeded(value);
        ExtractionResult failed = ExtractionResult.Failed();

        Assert.True(IsMovsxd(i[0]) && IsLea(i[1]) && IsImul(i[2]) && IsMov(i[3]) && IsCall(i[5]) && IsMnemonic(Mnemonic.Ret)(i[7]));
        // The register comes back as its Register enum value widened to ulong; lea's source is
        // memory, so it fails.
        Assert.Equal(Ok((ulong)Register.ECX), ExtractSourceRegister(i[0]));
        Assert.Equal(failed, ExtractSourceRegister(i[1]));

        // The RIP-relative lea resolves to the absolute address of cell; imul's [rcx+0x18] is not
        // RIP-relative.
        Assert.Equal(Ok(image[cell]), ExtractRipRelativeAddress(i[1]));
        Assert.Equal(failed, ExtractRipRelativeAddress(i[2]));
        // Operand 1 of the lea is its memory operand; operand 0 is rdx and operand 5 does not
        // exist.
        Assert.True(HasMemoryOperandAt(1)(i[1]));
        Assert.False(HasMemoryOperandAt(0)(i[1]) || HasMemoryOperandAt(5)(i[1]));

        // The match is by exact register: [rcx+0x18] uses RCX and the destination is EAX, but ECX
        // does not count.
        Assert.True(UsesRegister(Register.RCX)(i[2]) && UsesRegister(Register.EAX)(i[2]));
        Assert.False(UsesRegister(Register.ECX)(i[2]));
        Assert.True(HasDisplacement(i[2]));
        // In imul eax, [rcx+0x18], 3 the operands are register, memory and immediate, so only
        // index 1 has the displacement 0x18 and only index 2 the immediate 3; index 3 does not
        // exist.
        Assert.Equal(Ok(0x18), ExtractDisplacementAt(1)(i[2]));
        Assert.Equal(failed, ExtractDisplacementAt(0)(i[2]));
        Assert.Equal(Ok(3), ExtractImmediate(i[2]));
        Assert.Equal(Ok(3), ExtractImmediateAt(2)(i[2]));
        Assert.Equal(failed, ExtractImmediateAt(1)(i[2]));
        Assert.Equal(failed, ExtractImmediateAt(3)(i[2]));
        Assert.Equal(failed, ExtractImmediate(i[7]));

        // mov eax, [0x1000] yields the address 0x1000; the rcx-based operand of imul does not.
        Assert.Equal(Ok(0x1000), ExtractAbsoluteAddress(i[3]));
        Assert.Equal(failed, ExtractAbsoluteAddress(i[2]));
        Assert.True(HasMemoryOperand(i[4]));
        Assert.False(HasDisplacement(i[4]) || HasMemoryOperand(i[0]));
        // HasDisplacement is false for mov ecx, [rcx], yet ExtractDisplacement succeeds with 0;
        // movsxd has no memory operand, so it fails.
        Assert.Equal(Ok(0), ExtractDisplacement(i[4]));
        Assert.Equal(failed, ExtractDisplacement(i[0]));

        // The call's target is the ret at i[7]; jmp rax has no direct target.
        Assert.Equal(Ok(i[7].IP), ExtractBranchTarget(i[5]));
        Assert.Equal(failed, ExtractBranchTarget(i[6]));
        Assert.Equal(Ok(i[7].IP), ExtractInstructionAddress(i[7]));
        // ret is one byte, so the next instruction starts at IP + 1.
        Assert.Equal(Ok(i[7].IP + 1), ExtractNextInstructionAddress(i[7]));

        // And() with no predicates is true and Or() with none is false; And fails as soon as one
        // predicate fails.
        Assert.True(And()(i[7]) && And(IsMov, UsesRegister(Register.EAX))(i[3]) && Or(IsLea, IsCall)(i[5]));
        Assert.False(Or()(i[7]) || And(IsMov, UsesRegister(Register.EDX))(i[3]));
    }
}
