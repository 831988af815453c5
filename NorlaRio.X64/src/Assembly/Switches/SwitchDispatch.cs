/*
 * Holds the decoded form of one jump-table switch: the addresses of the function, the indirect
 * jump, the tables and the default target, and the inclusive range of selector values. It also
 * holds the case blocks, sorted by start address. Each selector value maps to the block its table
 * entry jumps to, and several values can share one block object.
 */
using System.Collections.Generic;

namespace NorlaRio.X64.Assembly.Switches;

public sealed class SwitchDispatch
{
    /// <summary>
    /// Keyed by selector value. It covers only MinimumCaseValue..MaximumCaseValue. In-range values
    /// whose entry jumps to the default target map to DefaultBlock, and values outside the range
    /// are simply absent.
    /// </summary>
    private readonly IReadOnlyDictionary<long, SwitchCaseBlock> _casesByValue;

    internal SwitchDispatch(
        ulong functionAddress,
        ulong dispatchAddress,
        ulong functionEndAddressExclusive,
        long minimumCaseValue,
        long maximumCaseValue,
        ulong defaultTargetAddress,
        ulong tableAddress,
        ulong entryBaseAddress,
        ulong? mappingTableAddress,
        SwitchTableLayout layout,
        SwitchTableEntryEncoding entryEncoding,
        IReadOnlyList<SwitchCaseBlock> blocks,
        IReadOnlyDictionary<long, SwitchCaseBlock> casesByValue,
        SwitchCaseBlock defaultBlock)
    {
        FunctionAddress = functionAddress;
        DispatchAddress = dispatchAddress;
        FunctionEndAddressExclusive = functionEndAddressExclusive;
        MinimumCaseValue = minimumCaseValue;
        MaximumCaseValue = maximumCaseValue;
        DefaultTargetAddress = defaultTargetAddress;
        TableAddress = tableAddress;
        EntryBaseAddress = entryBaseAddress;
        MappingTableAddress = mappingTableAddress;
        Layout = layout;
        EntryEncoding = entryEncoding;
        Blocks = blocks;
        _casesByValue = casesByValue;
        DefaultBlock = defaultBlock;
    }

    public ulong FunctionAddress { get; }
    public ulong DispatchAddress { get; }
    public ulong FunctionEndAddressExclusive { get; }
    public long MinimumCaseValue { get; }
    public long MaximumCaseValue { get; }
    public ulong DefaultTargetAddress { get; }
    public ulong TableAddress { get; }
    public ulong EntryBaseAddress { get; }
    public ulong? MappingTableAddress { get; }
    public SwitchTableLayout Layout { get; }
    public SwitchTableEntryEncoding EntryEncoding { get; }
    public IReadOnlyList<SwitchCaseBlock> Blocks { get; }
    public IReadOnlyDictionary<long, SwitchCaseBlock> Cases => _casesByValue;
    public SwitchCaseBlock DefaultBlock { get; }
    /// <summary>
    /// Counts selector values, not blocks; with five values sharing two targets this is 5 while
    /// Blocks.Count may be 3 once the default is included.
    /// </summary>
    public int CaseCount => _casesByValue.Count;

    public bool TryGetCase(long caseValue, out SwitchCaseBlock block)
    {
        // On a miss the out value is the default for the type, so the null-forgiving operator only
        // silences the nullable warning.
        return _casesByValue.TryGetValue(caseValue, out block!);
    }

    /// <summary>
    /// An out-of-range value throws here instead of falling back to DefaultBlock.
    /// </summary>
    public SwitchCaseBlock GetCase(long caseValue)
    {
        if (!_casesByValue.TryGetValue(caseValue, out SwitchCaseBlock? block))
            throw new KeyNotFoundException($"The switch has no table entry for case value {caseValue}.");

        return block;
    }

    public override string ToString()
    {
        // Example output: "switch@0x0000000140001234, cases 0..5, 3 block(s)".
        return $"switch@0x{DispatchAddress:X16}, cases {MinimumCaseValue}..{MaximumCaseValue}, {Blocks.Count} block(s)";
    }
}
