namespace NorlaRio.X64.Assembly;

/// <summary>Controls function disassembly.</summary>
public sealed class FunctionScanOptions
{
    /// <summary>Instruction bitness. NorlaRio.X64 only supports 64-bit disassembly.</summary>
    public int Bitness { get; init; } = 64;

    /// <summary>Upper scan limit in bytes. Default is 64 KiB.</summary>
    public int MaxBytes { get; init; } = 0x10000;

    /// <summary>Upper scan limit in instructions. Default is 8000.</summary>
    public int MaxInstructions { get; init; } = 8000;

    /// <summary>
    /// Exclusive legal function end. This is the safest mode when the next function is known: the scan stops when decoding reaches the
    /// end address. Use <see cref="FunctionEndDetection.ReachableTerminator"/> when the end address is unknown.
    /// </summary>
    public ulong EndAddressExclusive { get; init; }

    /// <summary>How the function end is decided.</summary>
    public FunctionEndDetection EndDetection { get; init; } = FunctionEndDetection.ReachableTerminator;

    /// <summary>Trim INT3/NOP compiler padding from the instruction list and byte length. Does not alter the input bytes.</summary>
    public bool TrimTrailingPadding { get; init; } = true;

    /// <summary>
    /// One shared instance; its properties are init-only, so no caller can change it after
    /// construction.
    /// </summary>
    public static FunctionScanOptions Default { get; } = new();
}
