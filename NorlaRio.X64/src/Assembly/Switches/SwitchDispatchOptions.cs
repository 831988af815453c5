namespace NorlaRio.X64.Assembly.Switches;

/// <summary>
/// Every limit must be positive or decoding throws. MaximumLookbackInstructions counts only non-NOP
/// instructions scanned back for the LEA and bounds check.
/// </summary>
public sealed class SwitchDispatchOptions
{
    /// <summary>
    /// Half-open end address of the containing function. When unspecified, the
    /// decoder infers a conservative function end from the final switch block.
    /// </summary>
    public ulong FunctionEndAddressExclusive { get; init; }

    public int MaxSearchBytes { get; init; } = 4096;
    public int MaxInstructions { get; init; } = 1000;
    public int MaxCaseCount { get; init; } = 4096;
    public int MaxBoundaryBytes { get; init; } = 64 * 1024;
    public int MaxBoundaryInstructions { get; init; } = 8000;
    public int MaximumLookbackInstructions { get; init; } = 16;
}
