using System;

namespace NorlaRio.Abstractions.Hooks;

/// <summary>
/// How a hook target is found.
/// </summary>
public enum HookTargetKind
{
    /// <summary>An AOB pattern in the scanned region; the hook goes on the match plus Offset.</summary>
    Pattern,

    /// <summary>An AOB pattern locating a direct CALL at match plus Offset; the hook goes on its destination.</summary>
    RelativeCall,

    /// <summary>An absolute address.</summary>
    Absolute,

    /// <summary>An offset from the region's base address.</summary>
    ModuleOffset,

    /// <summary>An exported symbol of a loaded module.</summary>
    Export,
}

/// <summary>
/// Where a hook goes, as a transaction resolves it.
/// </summary>
public sealed class HookTarget
{
    private HookTarget(HookTargetKind kind, ulong value, int offset, string? text, IntPtr module)
    {
        Kind = kind;
        Value = value;
        Offset = offset;
        Text = text;
        Module = module;
    }

    public HookTargetKind Kind { get; }

    /// <summary>The address (Absolute) or the offset from the region base (ModuleOffset).</summary>
    public ulong Value { get; }

    /// <summary>Added to the resolved address; for RelativeCall, the CALL's position in the match.</summary>
    public int Offset { get; }

    /// <summary>The pattern (Pattern, RelativeCall) or the export name (Export).</summary>
    public string? Text { get; }

    /// <summary>The module of an Export; zero means the region's base.</summary>
    public IntPtr Module { get; }

    /// <summary>Pattern and RelativeCall targets are found by scanning the region.</summary>
    public bool RequiresScan => Kind is HookTargetKind.Pattern or HookTargetKind.RelativeCall;

    public static HookTarget Pattern(string pattern, int offset = 0)
        => new(HookTargetKind.Pattern, 0, offset, pattern ?? throw new ArgumentNullException(nameof(pattern)), IntPtr.Zero);

    public static HookTarget RelativeCall(string pattern, int callOffset = 0)
        => new(HookTargetKind.RelativeCall, 0, callOffset, pattern ?? throw new ArgumentNullException(nameof(pattern)), IntPtr.Zero);

    public static HookTarget Absolute(ulong address, int offset = 0)
        => new(HookTargetKind.Absolute, address, offset, null, IntPtr.Zero);

    public static HookTarget ModuleOffset(ulong offset)
        => new(HookTargetKind.ModuleOffset, offset, 0, null, IntPtr.Zero);

    public static HookTarget Export(string name, IntPtr module = default, int offset = 0)
        => new(HookTargetKind.Export, 0, offset, name ?? throw new ArgumentNullException(nameof(name)), module);

    public override string ToString() => Kind switch
    {
        HookTargetKind.Absolute => $"Absolute 0x{Value:X16}{FormatOffset()}",
        HookTargetKind.ModuleOffset => $"ModuleOffset +0x{Value:X}{FormatOffset()}",
        HookTargetKind.Export when Module != IntPtr.Zero => $"Export {Text} in 0x{Module.ToInt64():X16}{FormatOffset()}",
        _ => $"{Kind} '{Text}'{FormatOffset()}",
    };

    private string FormatOffset() => Offset == 0 ? string.Empty : $" {Offset:+0;-0}";
}
