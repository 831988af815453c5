using Iced.Intel;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.CompilerServices;

namespace NorlaRio.X64.Assembly.Stateful;

/// <summary>
/// The memory displacement of one instruction rewritten in place, so the address a memory operand
/// refers to can be changed without touching the surrounding code.
/// </summary>
/// <remarks>
/// <para>
/// The caller names the instruction site by address and, optionally, the operand index. Owners, priorities
/// and the Push/Pop stack work as described on <see cref="AssemblyValueSite{T}"/>.
/// </para>
/// <para>
/// For an operand that is not RIP-relative the displacement is checked against the width of its field,
/// using <see cref="AssemblyValueSite{T}.ToLogical(T)"/> of the value, before anything is written.
/// For a RIP-relative operand the value is the absolute target address; it is written without a range
/// check, and <typeparamref name="T"/> must be eight bytes wide.
/// </para>
/// <para>
/// The displacement stored in the instruction is the logical value plus
/// <see cref="AssemblyValueSite{T}.ConstantValueOffset"/>; reading subtracts it again.
/// </para>
/// </remarks>
/// <typeparam name="T">
/// The unmanaged type of the displacement; eight bytes wide for a RIP-relative operand.
/// </typeparam>
public sealed class ManagedAssemblyDisplacement<T> : AssemblyValueSite<T> where T : unmanaged
{
    private readonly int _encodedBits;
    private readonly int _memoryOperand;

    /// <param name="instructionAddress">Address of the instruction to change.</param>
    /// <param name="memoryOperand">Index of the memory operand within the instruction (0 in practice).</param>
    /// <param name="withConstantValueOffset">Added to the value when it is written and subtracted when it is read.</param>
    /// <param name="logger">Optional logger for this site.</param>
    /// <param name="description">Optional human-readable name used in errors and log lines.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="memoryOperand"/> is not an operand of the instruction.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="instructionAddress"/> does not decode to an instruction, the operand is not a
    /// memory operand, the operand is RIP-relative and <typeparamref name="T"/> is narrower than eight
    /// bytes, or the instruction encodes no displacement.
    /// </exception>
    public ManagedAssemblyDisplacement(nint instructionAddress,
        int memoryOperand = 0,
        long withConstantValueOffset = 0,
        ILogger? logger = null,
        string? description = null)
        : base(instructionAddress, withConstantValueOffset, logger, description)
    {
        _memoryOperand = memoryOperand;

        // The index is checked before GetOpKind is asked about it.
        if (memoryOperand < 0 || memoryOperand >= Instruction.OpCount)
            throw new ArgumentOutOfRangeException(nameof(memoryOperand), memoryOperand,
                $"[{Instruction}] at 0x{(ulong)instructionAddress:X16} has {Instruction.OpCount} operands.");

        if (Instruction.GetOpKind(memoryOperand) != OpKind.Memory)
            throw new ArgumentException(
                $"Operand {memoryOperand} of [{Instruction}] at 0x{(ulong)instructionAddress:X16} is " +
                $"{Instruction.GetOpKind(memoryOperand)}, not a memory operand.",
                nameof(memoryOperand));

        // [rip+disp] is reported by Iced as the absolute target address, so the value an owner moves
        // must cover all sixty-four bits: ULONG, not UINT.
        IsRipRelative = Instruction.IsIPRelativeMemoryOperand;

        // The absolute target needs all 64 bits, so a narrower T could not even represent the
        // current value.
        if (IsRipRelative && Unsafe.SizeOf<T>() < sizeof(ulong))
            throw new ArgumentException(
                $"[{Instruction}] at 0x{(ulong)instructionAddress:X16} is RIP-relative, so the " +
                $"displacement is an absolute 64-bit target address. Use ManagedAssemblyDisplacement<ulong> for this site.",
                nameof(memoryOperand));

        // Width of the displacement field; zero when the instruction encodes none.
        _encodedBits = Instruction.MemoryDisplSize switch
        {
            1 => 8,
            2 => 16,
            4 => 32,
            8 => 64,
            _ => 0,
        };

        // A MemoryDisplSize of zero, as in [rdi], leaves no field to rewrite, so the site is
        // refused here instead of failing on the first write.
        if (_encodedBits == 0)
            throw new ArgumentException(
                $"[{Instruction}] at 0x{(ulong)instructionAddress:X16} encodes no displacement, so there is " +
                $"nothing to change. A site like [rdi] has no displacement byte to widen into.",
                nameof(memoryOperand));

        // Runs last because reading and writing depend on ConstantValueOffset, _encodedBits and
        // IsRipRelative, all of which are set by now.
        base.Initialise();
    }

    /// <summary>The operand this site rewrites, as a zero-based index into the decoded instruction.</summary>
    public int MemoryOperand => _memoryOperand;

    /// <summary>The width of the displacement field inside the instruction, in bits.</summary>
    public int EncodedBits => _encodedBits;

    /// <summary>
    /// Whether the operand is RIP-relative. For such an operand the value is the absolute target
    /// address and is written without a range check.
    /// </summary>
    public bool IsRipRelative { get; }

    /// <summary>
    /// Largest displacement the field can hold, for pre-checking a replacement address. Sign-extended
    /// when encoded, so only the two's-complement range is available for a negative offset.
    /// </summary>
    public long MaximumDisplacement => _encodedBits >= 64 ? long.MaxValue : (1L << (_encodedBits - 1)) - 1;

    /// <summary>Smallest displacement the field can hold.</summary>
    public long MinimumDisplacement => _encodedBits >= 64 ? long.MinValue : -(1L << (_encodedBits - 1));

    /// <inheritdoc />
    protected override T ReadFromInstruction(in Instruction instruction)
        => FromRaw(instruction.MemoryDisplacement64 - (ulong)ConstantValueOffset);

    /// <inheritdoc />
    protected override void WriteToInstruction(ref Instruction instruction, T value)
    {
        // The offset is added before the range check, so the check applies to the stored value.
        // For a signed T, a value of 0x70 with offset 0x20 stores 0x90 (144), which exceeds the
        // 127 an 8-bit field allows and is rejected.
        long logical = ToLogical(value) + ConstantValueOffset;

        // A RIP-relative value is an absolute target address; only other displacements are checked
        // against the width of their field.
        if (!IsRipRelative)
            EnsureFits(logical, _encodedBits, "displacement");

        // For a RIP-relative operand this is the absolute target, and the encoder derives the
        // relative field from it at InstructionAddress. A target the encoder refuses makes
        // WriteValue throw before any byte is written.
        instruction.MemoryDisplacement64 = (ulong)logical;
    }
}
