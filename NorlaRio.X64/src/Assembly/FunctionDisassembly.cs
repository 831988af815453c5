using System.Collections.Generic;
using Iced.Intel;

namespace NorlaRio.X64.Assembly;

/// <summary>Decoded instruction list for one x64 function.</summary>
/// <param name="instructions">Instructions in decode order.</param>
/// <param name="address">Scan start address.</param>
/// <param name="byteLength">Decoded size, with trailing padding removed.</param>
/// <param name="truncated">True if the scan stopped at a limit without finding a function terminator.</param>
public sealed class FunctionDisassembly(IReadOnlyList<Instruction> instructions, ulong address, int byteLength, bool truncated)
{
    /// <summary>
    /// Disassemble passes its own list after any trimming, so with trimming on the last entry is
    /// never INT3 or NOP.
    /// </summary>
    public IReadOnlyList<Instruction> Instructions { get; } = instructions;

    /// <summary>Scan start address.</summary>
    public ulong Address { get; } = address;

    /// <summary>Decoded size, with trailing padding removed.</summary>
    public int ByteLength { get; } = byteLength;

    /// <summary>True if the scan stopped at a limit without finding a function terminator.</summary>
    public bool Truncated { get; } = truncated;
}
