using Iced.Intel;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.CompilerServices;

namespace NorlaRio.X64.Assembly.Stateful;

/// <summary>
/// An immediate operand of one instruction rewritten in place, so a constant baked into the code — a
/// page size, a cap, a count — can be changed without overwriting the instruction around it.
/// </summary>
/// <remarks>
/// <para>
/// The caller names the instruction site by address and, optionally, the operand index; the instruction
/// is decoded once. Disposing the site restores the pristine bytes. Owners, priorities and the
/// Push/Pop stack work as described on <see cref="AssemblyValueSite{T}"/>.
/// </para>
/// <para>
/// <typeparamref name="T"/> is an ordinary unmanaged value type — <c>int</c>, <c>uint</c>,
/// <c>short</c>, <c>long</c> and so on — and models the constant the instruction uses. <strong>The bits are
/// taken as given.</strong> A negative <c>int</c> placed into a 32-bit immediate therefore arrives as
/// its <c>uint</c> reinterpretation, never silently coerced; values that do not fit the width of the
/// immediate field are rejected. The constant stored in the instruction is the value plus
/// <see cref="AssemblyValueSite{T}.ConstantValueOffset"/>.
/// </para>
/// </remarks>
/// <typeparam name="T">An unmanaged integral type of at most eight bytes.</typeparam>
public sealed class ManagedAssemblyImmediate<T> : AssemblyValueSite<T> where T : unmanaged
{
    private readonly int _operand;
    private readonly int _encodedBits;
    private readonly bool _signExtended;

    /// <param name="instructionAddress">Address of the instruction to change.</param>
    /// <param name="operand">Index of the immediate operand within the instruction.</param>
    /// <param name="withConstantValueOffset">Added to the value when it is written and subtracted when it is read.</param>
    /// <param name="logger">Optional logger for this site.</param>
    /// <param name="description">Optional human-readable name used in errors and log lines.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="operand"/> is not an operand of the instruction.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="instructionAddress"/> does not decode to an instruction, or the operand is not an immediate.
    /// </exception>
    public ManagedAssemblyImmediate(nint instructionAddress,
        int operand = 0,
        long withConstantValueOffset = 0,
        ILogger? logger = null,
        string? description = null)
        : base(instructionAddress, withConstantValueOffset, logger, description)
    {
        _operand = operand;

        // The index is checked before GetOpKind is asked about it.
        if (operand < 0 || operand >= Instruction.OpCount)
            throw new ArgumentOutOfRangeException(nameof(operand), operand,
                $"[{Instruction}] at 0x{(ulong)instructionAddress:X16} has {Instruction.OpCount} operands.");

        OpKind kind = Instruction.GetOpKind(operand);
        // Sign-extended forms such as Immediate8to32 count as 8 bits. The range follows the one
        // byte stored in the instruction, not the width the operand takes at run time.
        _encodedBits = GetEncodedBits(kind);
        _signExtended = kind is OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 or OpKind.Immediate32to64;

        // Zero means the operand is a register, a memory reference or anything else with no
        // constant field.
        if (_encodedBits == 0)
            throw new ArgumentException(
                $"Operand {operand} of [{Instruction}] at 0x{(ulong)instructionAddress:X16} is {kind}, " +
                $"not an immediate.",
                nameof(operand));

        // Runs last because ReadFromInstruction needs _operand.
        Initialise();
    }

    /// <summary>The operand this site rewrites, as a zero-based index into the decoded instruction.</summary>
    public int Operand => _operand;

    /// <summary>The width of the constant field inside the instruction, in bits.</summary>
    public int EncodedBits => _encodedBits;

    /// <inheritdoc />
    protected override T ReadFromInstruction(in Instruction instruction)
        => FromRaw((instruction.GetImmediate(_operand) - (ulong)ConstantValueOffset) & MaskFor(Unsafe.SizeOf<T>()));

    /// <inheritdoc />
    protected override void WriteToInstruction(ref Instruction instruction, T value)
    {
        // For a signed T with an Immediate8to32 operand, -1 fits -128..127, while 200 is rejected
        // even though the instruction uses it as 32 bits.
        long logical = ToLogical(value) + ConstantValueOffset;

        // Run before touching the instruction: beyond this point Iced would mask or truncate, and the
        // patch would write a value the caller never asked for.
        EnsureFits(logical, _encodedBits, "immediate", _signExtended);

        // Signed types go through Iced's signed overload, unsigned ones through the unsigned one.
        if (IsSigned)
            instruction.SetImmediate(_operand, logical);
        else
            instruction.SetImmediate(_operand, (ulong)logical);
    }

    /// <summary>
    /// Mask that keeps the low bytes of a value of the given size.
    /// </summary>
    private static ulong MaskFor(int byteCount) => byteCount switch
    {
        1 => 0xFF,
        2 => 0xFFFF,
        4 => 0xFFFF_FFFF,
        _ => ulong.MaxValue,
    };

    /// <summary>Width of the constant field for each immediate form Iced describes; zero for anything that has none.</summary>
    private static int GetEncodedBits(OpKind kind) => kind switch
    {
        OpKind.Immediate8 or OpKind.Immediate8_2nd => 8,
        OpKind.Immediate8to16 or OpKind.Immediate8to32 or OpKind.Immediate8to64 => 8,
        OpKind.Immediate16 => 16,
        OpKind.Immediate32 or OpKind.Immediate32to64 => 32,
        OpKind.Immediate64 => 64,
        _ => 0,
    };
}
