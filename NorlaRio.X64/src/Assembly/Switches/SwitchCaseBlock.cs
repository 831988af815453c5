using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using NorlaRio.X64.Assembly.InstructionWalker;

namespace NorlaRio.X64.Assembly.Switches;

/// <summary>
/// One contiguous code range reached by one or more switch values.
/// </summary>
public sealed class SwitchCaseBlock
{
    internal SwitchCaseBlock(ulong startAddress, ulong endAddressExclusive, IReadOnlyList<long> caseValues, bool isDefaultTarget)
    {
        // Start must be nonzero and end strictly greater, so ByteLength is always positive and the
        // unsigned subtraction never wraps.
        if (startAddress == 0)
            throw new ArgumentOutOfRangeException(nameof(startAddress));
        if (endAddressExclusive <= startAddress)
            throw new ArgumentOutOfRangeException(nameof(endAddressExclusive));

        StartAddress = startAddress;
        EndAddressExclusive = endAddressExclusive;
        CaseValues = caseValues ?? throw new ArgumentNullException(nameof(caseValues));
        IsDefaultTarget = isDefaultTarget;
    }

    /// <summary>Inclusive address of the first instruction in this case.</summary>
    public ulong StartAddress { get; }

    /// <summary>Exclusive end address of this case.</summary>
    public ulong EndAddressExclusive { get; }

    /// <summary>Heuristic byte span between this case and the next one. It may exceed real code on functions without 16-byte padding.</summary>
    public ulong ByteLength => EndAddressExclusive - StartAddress;

    /// <summary>Original values that dispatch to this target.</summary>
    public IReadOnlyList<long> CaseValues { get; }

    /// <summary>True when the underlying jump table entry failed the target validator.</summary>
    public bool IsDefaultTarget { get; }

    /// <summary>True when the range contains more than one case value. This is informational only.</summary>
    public bool IsShared => CaseValues.Count > 1;

    /// <summary>
    /// Initializes an <see cref="InstructionWalker.InstructionWalker"/> for this case.
    /// The supplied configuration is respected; only a stricter case end is applied.
    /// </summary>
    public InstructionWalker.InstructionWalker CreateWalker(InstructionWalkerConfig config, ILogger? logger = null)
    {
        if (config is null)
            throw new ArgumentNullException(nameof(config));

        ulong configuredEnd = config.EndAddressExclusive;
        // Zero means no configured end, and a configured end is used only if it is tighter. For
        // case 0x2000..0x2040, a configured end of 0x2030 stays 0x2030 and 0x3000 becomes 0x2040.
        ulong caseEnd = configuredEnd == 0 || configuredEnd > EndAddressExclusive
            ? EndAddressExclusive
            : configuredEnd;
        // An end at or before the start would leave nothing to walk.
        if (caseEnd <= StartAddress)
            throw new ArgumentOutOfRangeException(nameof(config), "The configured end address does not extend beyond this case entry.");

        // A fresh config is built so the caller's instance is never changed.
        var caseConfig = new InstructionWalkerConfig
        {
            Bitness = config.Bitness,
            WalkRules = config.WalkRules,
            MaxReadLength = config.MaxReadLength,
            MaxInstructions = config.MaxInstructions,
            EndAddressExclusive = caseEnd,
            EndDetection = config.EndDetection,
        };

        return new InstructionWalker.InstructionWalker(StartAddress, caseConfig, logger);
    }

    public override string ToString()
        => $"0x{StartAddress:X16}..0x{EndAddressExclusive:X16} ({CaseValues.Count} value(s))";
}
