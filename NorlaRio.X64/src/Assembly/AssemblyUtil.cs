using System;
using System.Linq;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Core.Memory;

namespace NorlaRio.X64.Assembly;

/// <summary>
/// 64-bit Intel/AMD instruction helpers backed by iced-x86.
/// Addresses are represented as <see cref="ulong"/> values.
/// </summary>
public static class AssemblyUtil
{
    /// <summary>
    /// The decoder runs in 64-bit mode so REX prefixes and RIP-relative operands decode correctly.
    /// </summary>
    private const int Bitness = 64;
    /// <summary>
    /// 15 bytes is the longest legal x86 instruction, so the reader may touch bytes past a shorter
    /// instruction; that is why the whole 15-byte window must be readable.
    /// </summary>
    private const int MaximumInstructionLength = 15;

    /// <summary>Decodes an instruction at a readable normal-memory address.</summary>
    /// <param name="instructionAddress">Address of the instruction bytes.</param>
    /// <param name="instruction">Populated with the instruction when the method returns true.</param>
    /// <returns>True when a decoder error-free instruction was decoded.</returns>
    /// <remarks>The caller must guarantee that the 15 bytes at <paramref name="instructionAddress"/> are readable from normal memory.</remarks>
    public static unsafe bool TryDecode(ulong instructionAddress, out Instruction instruction)
    {
        instruction = default;
        // Zero is rejected before any read, and the out value stays default, which iced reports as
        // invalid.
        if (instructionAddress == 0)
            return false;

        // The read is safe because the caller guarantees the instruction is already mapped.
        var instructionBytes = new MemoryCodeReader((byte*)instructionAddress, MaximumInstructionLength);
        // The decoder IP is the real address, so IP-relative results come back absolute: a 7-byte
        // mov at 0x1000 with displacement 0x20 resolves to 0x1027.
        var decoder = Decoder.Create(Bitness, instructionBytes, instructionAddress);
        instruction = decoder.Decode();
        // LastError catches bytes that ran out mid-instruction; IsInvalid catches undefined
        // encodings. Both must pass.
        return decoder.LastError == DecoderError.None && !instruction.IsInvalid;
    }

    /// <summary>Resolves a RIP-relative operand target, such as the target of <c>mov rax, [rip + displacement]</c>.</summary>
    /// <param name="instructionAddress">Instruction address.</param>
    /// <param name="targetAddress">Resolved data/code target address.</param>
    public static bool TryGetAddressFromRipRelativeOperand(ulong instructionAddress, out ulong targetAddress)
    {
        targetAddress = 0;
        if (!TryDecode(instructionAddress, out Instruction instruction) || !instruction.IsIPRelativeMemoryOperand)
            return false;
        targetAddress = instruction.IPRelativeMemoryAddress;
        return true;
    }

    /// <summary>Resolves the target of a RIP-relative <c>mov</c>.</summary>
    /// <remarks>Only the MOV mnemonic is accepted.</remarks>
    public static bool TryGetAddressFromRipRelativeMov(ulong instructionAddress, out ulong retrievedAddress)
    {
        retrievedAddress = 0;
        // Only MOV is accepted, so a RIP-relative lea or cmp at the same address returns false.
        if (!TryDecode(instructionAddress, out Instruction instruction)
            || instruction.Mnemonic != Mnemonic.Mov || !instruction.IsIPRelativeMemoryOperand)
            return false;
        retrievedAddress = instruction.IPRelativeMemoryAddress;
        return true;
    }

    /// <summary>Resolves an absolute memory address encoded directly by an instruction.</summary>
    /// <param name="instructionAddress">Instruction address.</param>
    /// <param name="targetAddress">Resolved absolute target address.</param>
    /// <param name="operand">Operand index, or -1 to inspect any operand.</param>
    public static bool TryGetAbsoluteMemoryAddress(ulong instructionAddress, out ulong targetAddress, int operand = -1)
    {
        targetAddress = 0;
        if (!TryDecode(instructionAddress, out Instruction i)) return false;
        // The index is range-checked before GetOpKind is called with it, and a chosen operand must
        // be a memory operand.
        if (operand >= 0 && (operand >= i.OpCount || i.GetOpKind(operand) != OpKind.Memory)) return false;
        // With -1 some operand must still be memory: mov eax, 5 has no address to give.
        if (operand < 0 && !Enumerable.Range(0, i.OpCount).Any(n => i.GetOpKind(n) == OpKind.Memory)) return false;
        // A base or index register makes the address depend on runtime register values.
        // RIP-relative operands have RIP as base, so they are rejected here too.
        if (i.MemoryBase != Register.None || i.MemoryIndex != Register.None) return false;
        targetAddress = i.MemoryDisplacement64;
        return true;
    }

    /// <summary>Reads the byte displacement of a memory operand.</summary>
    /// <param name="instructionAddress">Instruction address.</param>
    /// <param name="displacement">Displacement value.</param>
    /// <param name="operand">Memory operand index. Defaults to the second operand.</param>
    public static bool TryGetDisplacementFromInstructionMemory(ulong instructionAddress, out ulong displacement, int operand = 1)
    {
        displacement = 0;
        if (!TryDecode(instructionAddress, out Instruction i)
            || operand < 0 || operand >= i.OpCount || i.GetOpKind(operand) != OpKind.Memory)
            return false;
        // For a RIP-relative operand iced reports the resolved absolute address here, not the
        // encoded offset.
        displacement = i.MemoryDisplacement64;
        return true;
    }

    /// <summary>
    /// Locates the instruction bytes represented by an iced operand offset.
    /// </summary>
    /// <param name="instructionAddress">Instruction address.</param>
    /// <param name="pointerToDisplacement">Pointer to the located instruction displacement.</param>
    /// <param name="displacementSize">Size of the located instruction displacement.</param>
    /// <returns>True when the instruction had a displacement.</returns>
    public static unsafe bool TryGetPointerToDisplacement(ulong instructionAddress, out byte* pointerToDisplacement, out int displacementSize)
    {
        pointerToDisplacement = null;
        displacementSize = 0;
        // DisplacementSize is zero for operands like [rax], and DisplacementOffset means nothing
        // then.
        if (!TryDecodeWithOffsets(instructionAddress, out _, out ConstantOffsets offsets) || offsets.DisplacementSize == 0) return false;
        // The pointer aims into the live instruction bytes, so writes through it patch the
        // encoding in place; write exactly displacementSize bytes.
        pointerToDisplacement = (byte*)(nuint)(instructionAddress + offsets.DisplacementOffset);
        displacementSize = offsets.DisplacementSize;
        return true;
    }

    /// <summary>Resolves a direct near jump target, conditional or unconditional.</summary>
    /// <param name="instructionAddress">Instruction address.</param>
    /// <param name="targetAddress">Resolved target address.</param>
    public static bool TryGetBranchTarget(ulong instructionAddress, out ulong targetAddress)
    {
        targetAddress = 0;
        // The Op0Kind test excludes indirect forms such as jmp rax or jmp [mem], which have no
        // static target; calls are excluded by flow control.
        if (!TryDecode(instructionAddress, out Instruction i)
            || !(i.FlowControl == FlowControl.UnconditionalBranch || i.FlowControl == FlowControl.ConditionalBranch)
            || !(i.Op0Kind == OpKind.NearBranch16 || i.Op0Kind == OpKind.NearBranch32 || i.Op0Kind == OpKind.NearBranch64))
            return false;
        targetAddress = i.NearBranchTarget;
        return true;
    }

    /// <summary>
    /// Resolves a direct branch target for the requested flow-control class.
    /// </summary>
    /// <param name="instructionAddress">Instruction address.</param>
    /// <param name="flowControl">Expected flow-control classification.</param>
    /// <param name="targetAddress">Resolved target address.</param>
    public static bool TryGetFlowControlTarget(ulong instructionAddress, FlowControl flowControl, out ulong targetAddress)
    {
        targetAddress = 0;
        // Any flow-control class can be asked for, e.g. Call, but only direct near-branch operands
        // yield a target.
        if (!TryDecode(instructionAddress, out Instruction i) || i.FlowControl != flowControl
            || !(i.Op0Kind == OpKind.NearBranch16 || i.Op0Kind == OpKind.NearBranch32 || i.Op0Kind == OpKind.NearBranch64))
            return false;
        targetAddress = i.NearBranchTarget;
        return true;
    }

    /// <summary>
    /// Same decode as TryDecode, plus the byte offsets of the displacement and immediates.
    /// </summary>
    private static unsafe bool TryDecodeWithOffsets(ulong instructionAddress, out Instruction instruction, out ConstantOffsets offsets)
    {
        instruction = default;
        offsets = default;
        if (instructionAddress == 0) return false;

        // See TryDecode for the safety requirement.  ConstantOffsets does not guarantee that a displacement is present.
        var instructionBytes = new MemoryCodeReader((byte*)instructionAddress, MaximumInstructionLength);
        var decoder = Decoder.Create(Bitness, instructionBytes, instructionAddress);
        instruction = decoder.Decode();
        if (decoder.LastError != DecoderError.None || instruction.IsInvalid) return false;
        // Offsets must come from the same decoder right after Decode, since they describe the last
        // decoded instruction.
        offsets = decoder.GetConstantOffsets(in instruction);
        return true;
    }
}
