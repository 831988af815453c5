/*
 * Assembles small instruction sequences into a CodeImage and checks the static helpers of
 * AssemblyUtil and FunctionBoundary at real addresses, so RIP-relative and branch targets resolve
 * to the image's labels. The first test covers decoding, reading memory operands and
 * displacements, and finding branch and call targets. The others check how
 * FunctionBoundary.Disassemble finds a function's end with default and FirstInt3 detection. They
 * also cover the padding, end-address, instruction and byte limits of FunctionScanOptions, and the
 * options it refuses.
 */
using System;
using Iced.Intel;
using NorlaRio.X64.Assembly;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.X64;

public unsafe class DecodingTests
{
    [Fact]
    public void AssemblyUtil_ReadsOperandsAndTargetsAtRealAddresses()
    {
        var a = new Assembler(64);
        Label data = a.CreateLabel(), target = a.CreateLabel();
        // movRip and leaRip both address data through rip; the mov is 7 bytes, so leaRip is the
        // address its rel32 counts from.
        Label movRip = a.Mark(); a.mov(rax, __qword_ptr[data]);
        Label leaRip = a.Mark(); a.lea(rax, __[data]);
        // A memory operand with no base or index, read back as the plain address 0x12345678.
        Label absolute = a.Mark(); a.mov(ecx, __dword_ptr[0x12345678]);
        // mov eax, [rcx + 0x40] encodes as 8B 41 40, so its disp8 sits 2 bytes in.
        Label based = a.Mark(); a.mov(eax, __dword_ptr[rcx + 0x40]);
        Label jcc = a.Mark(); a.je(target);
        Label jmp = a.Mark(); a.jmp(target);
        Label call = a.Mark(); a.call(target);
        Label indirect = a.Mark(); a.jmp(rax);
        Label plain = a.Mark(); a.mov(eax, 5);
        a.Label(ref target); a.ret();
        a.Label(ref data); a.dq(0);
        // 0x06 is not a valid opcode in 64-bit mode, so decoding at this label fails.
        Label invalid = a.Mark(); a.db(0x06, 0x90);
        using var image = new CodeImage(a);

        Assert.True(AssemblyUtil.TryDecode(image[plain], out Instruction decoded));
        Assert.Equal(Code.Mov_r32_imm32, decoded.Code);
        // Address 0 is refused rather than read.
        Assert.False(AssemblyUtil.TryDecode(0, out _));
        Assert.False(AssemblyUtil.TryDecode(image[invalid], out _));

        Assert.True(AssemblyUtil.TryGetAddressFromRipRelativeOperand(image[leaRip], out ulong operandTarget));
        Assert.Equal(image[data], operandTarget);
        // The [rcx + 0x40] operand is based on rcx, not rip, so it has no RIP-relative target.
        Assert.False(AssemblyUtil.TryGetAddressFromRipRelativeOperand(image[based], out _));
        Assert.True(AssemblyUtil.TryGetAddressFromRipRelativeMov(image[movRip], out ulong movTarget));
        Assert.Equal(image[data], movTarget);
        // Only a mov is accepted here, so the lea with the same operand is refused.
        Assert.False(AssemblyUtil.TryGetAddressFromRipRelativeMov(image[leaRip], out _));

        Assert.True(AssemblyUtil.TryGetAbsoluteMemoryAddress(image[absolute], out ulong absoluteAddress));
        Assert.Equal(0x12345678UL, absoluteAddress);
        // The memory operand is operand 1 of mov ecx, [mem]; operand 0 is the register, and
        // operand 2 does not exist.
        Assert.True(AssemblyUtil.TryGetAbsoluteMemoryAddress(image[absolute], out _, operand: 1));
        Assert.False(AssemblyUtil.TryGetAbsoluteMemoryAddress(image[absolute], out _, operand: 0));
        Assert.False(AssemblyUtil.TryGetAbsoluteMemoryAddress(image[absolute], out _, operand: 2));
        Assert.False(AssemblyUtil.TryGetAbsoluteMemoryAddress(image[based], out _));
        // A RIP-relative operand does not count as an absolute address.
        Assert.False(AssemblyUtil.TryGetAbsoluteMemoryAddress(image[movRip], out _));
        Assert.False(AssemblyUtil.TryGetAbsoluteMemoryAddress(image[plain], out _));

        Assert.True(AssemblyUtil.TryGetDisplacementFromInstructionMemory(image[based], out ulong displacement));
        Assert.Equal(0x40UL, displacement);
        // A RIP-relative operand reports its absolute target.
        Assert.True(AssemblyUtil.TryGetDisplacementFromInstructionMemory(image[movRip], out ulong ripDisplacement));
        Assert.Equal(image[data], ripDisplacement);
        // Operand 0 is eax and -1 is out of range, so both are refused.
        Assert.False(AssemblyUtil.TryGetDisplacementFromInstructionMemory(image[based], out _, operand: 0));
        Assert.False(AssemblyUtil.TryGetDisplacementFromInstructionMemory(image[based], out _, operand: -1));
        Assert.False(AssemblyUtil.TryGetDisplacementFromInstructionMemory(image[plain], out _));

        // The pointer points into the instruction bytes: for the based load it is the 1-byte disp8
        // 0x40 at offset 2.
        Assert.True(AssemblyUtil.TryGetPointerToDisplacement(image[based], out byte* pointer, out int size));
        Assert.Equal(image[based] + 2, (ulong)pointer);
        Assert.Equal((1, (byte)0x40), (size, *pointer));
        Assert.True(AssemblyUtil.TryGetPointerToDisplacement(image[movRip], out pointer, out size));
        Assert.Equal(4, size);
        // For the RIP-relative load, the 4-byte field holds data minus the end of the mov, which
        // is leaRip.
        Assert.Equal((long)image[data] - (long)image[leaRip], *(int*)pointer);
        Assert.False(AssemblyUtil.TryGetPointerToDisplacement(image[plain], out _, out _));

        // Conditional and unconditional direct branches both give the label they jump to.
        foreach (Label branch in new[] { jcc, jmp })
        {
            Assert.True(AssemblyUtil.TryGetBranchTarget(image[branch], out ulong branchTarget));
            Assert.Equal(image[target], branchTarget);
        }
        // A direct call is refused as a branch, and jmp rax has no target encoded in its bytes.
        Assert.False(AssemblyUtil.TryGetBranchTarget(image[call], out _));
        Assert.False(AssemblyUtil.TryGetBranchTarget(image[indirect], out _));

        // An instruction is accepted only when its flow-control kind matches the one asked for, so
        // the jmp fails as Call. The indirect jmp has no readable target even as IndirectBranch.
        Assert.True(AssemblyUtil.TryGetFlowControlTarget(image[call], FlowControl.Call, out ulong callTarget));
        Assert.Equal(image[target], callTarget);
        Assert.True(AssemblyUtil.TryGetFlowControlTarget(image[jcc], FlowControl.ConditionalBranch, out _));
        Assert.False(AssemblyUtil.TryGetFlowControlTarget(image[jmp], FlowControl.Call, out _));
        Assert.False(AssemblyUtil.TryGetFlowControlTarget(image[indirect], FlowControl.IndirectBranch, out _));
    }

    [Fact]
    public void Disassemble_ReachableTerminator_GoesOnPastARetThatAJccJumpsOver()
    {
        var a = new Assembler(64);
        Label later = a.CreateLabel();
        Label start = a.Mark(); a.test(edi, edi);
        a.je(later);
        a.mov(eax, 1);
        a.ret();
        a.Label(ref later); a.mov(eax, 2);
        Label lastRet = a.Mark(); a.ret();
        a.mov(eax, 3);
        a.int3();
        using var image = new CodeImage(a);

        // With default options the first ret does not end the function, because the je jumps past
        // it. The ret at lastRet does, giving test, je, mov, ret, mov, ret.
        FunctionDisassembly function = FunctionBoundary.Disassemble(image[start]);

        Assert.False(function.Truncated);
        Assert.Equal(image[start], function.Address);
        Assert.Equal(6, function.Instructions.Count);
        Assert.Equal(image[lastRet], function.Instructions[^1].IP);
        // The byte length runs up to and including the last ret, a one-byte instruction.
        Assert.Equal((int)(image[lastRet] + 1 - image[start]), function.ByteLength);
    }

    [Fact]
    public void Disassemble_FirstInt3_ExclusiveEndAndPaddingRules()
    {
        var a = new Assembler(64);
        Label start = a.Mark(); a.mov(eax, 1);
        a.ret();
        Label second = a.Mark(); a.mov(eax, 2);
        Label secondRet = a.Mark(); a.ret();
        a.nop();
        a.int3();
        a.mov(eax, 3);
        a.ret();
        using var image = new CodeImage(a);
        ulong address = image[start];

        // Only INT3 stops the scan; the trailing NOP and INT3 are trimmed off.
        FunctionDisassembly firstInt3 = FunctionBoundary.Disassemble(address, new FunctionScanOptions { EndDetection = FunctionEndDetection.FirstInt3 });
        // mov, ret, mov, ret cover 5 + 1 + 5 + 1 = 12 bytes; the NOP and INT3 after them bring the
        // untrimmed length to 14.
        Assert.False(firstInt3.Truncated);
        Assert.Equal(4, firstInt3.Instructions.Count);
        Assert.Equal(12, firstInt3.ByteLength);

        FunctionDisassembly untrimmed = FunctionBoundary.Disassemble(address,
            new FunctionScanOptions { EndDetection = FunctionEndDetection.FirstInt3, TrimTrailingPadding = false });
        Assert.Equal(6, untrimmed.Instructions.Count);
        Assert.Equal(14, untrimmed.ByteLength);
        Assert.Equal(Code.Int3, untrimmed.Instructions[^1].Code);

        // With default detection the first ret ends the function, since nothing branches past it.
        Assert.Equal(2, FunctionBoundary.Disassemble(address).Instructions.Count);

        // An exclusive end at secondRet stops before that ret, so the last instruction is the mov
        // at second and the length is 5 + 1 + 5 = 11, with no truncation.
        FunctionDisassembly bounded = FunctionBoundary.Disassemble(address,
            new FunctionScanOptions { EndDetection = FunctionEndDetection.FirstInt3, EndAddressExclusive = image[secondRet] });
        Assert.False(bounded.Truncated);
        Assert.Equal(image[second], bounded.Instructions[^1].IP);
        Assert.Equal((int)(image[secondRet] - address), bounded.ByteLength);

        FunctionDisassembly fewInstructions = FunctionBoundary.Disassemble(address,
            new FunctionScanOptions { EndDetection = FunctionEndDetection.FirstInt3, MaxInstructions = 3 });
        // Reaching the instruction limit before the INT3 marks the result truncated.
        Assert.True(fewInstructions.Truncated);
        Assert.Equal(3, fewInstructions.Instructions.Count);

        // The first mov is 5 bytes, more than MaxBytes 3 allows, so no instruction fits and the
        // result is truncated and empty.
        FunctionDisassembly fewBytes = FunctionBoundary.Disassemble(address, new FunctionScanOptions { MaxBytes = 3 });
        Assert.True(fewBytes.Truncated);
        Assert.Empty(fewBytes.Instructions);
    }

    [Fact]
    public void Disassemble_RefusesInvalidOptions()
    {
        var a = new Assembler(64);
        Label start = a.Mark(); a.ret();
        using var image = new CodeImage(a);
        ulong address = image[start];

        // Address 0 is refused whatever the options.
        Assert.Throws<ArgumentOutOfRangeException>(() => FunctionBoundary.Disassemble(0));
        // A bitness of 32 and zero byte or instruction limits are refused, as is an exclusive end
        // equal to the start, which leaves an empty range.
        foreach (var options in new[]
        {
            new FunctionScanOptions { Bitness = 32 },
            new FunctionScanOptions { MaxBytes = 0 },
            new FunctionScanOptions { MaxInstructions = 0 },
            new FunctionScanOptions { EndAddressExclusive = address },
        })
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => FunctionBoundary.Disassemble(address, options));
        }
    }
}
