/*
 * Recognises a register-indirect jump-table switch by working backwards from each register jump in
 * a linearly decoded window. It matches the add of the table base, the scaled 32-bit table load,
 * an optional byte mapping load, the RIP-relative LEA that sets the base, and the cmp with ja or
 * jae bounds check. TryDecode decodes the window once and tries each indirect jump until one
 * matches. TryDecodeCandidate reads every table entry through the ScanRegion, resolves the targets
 * against the LEA address and finds where the last block ends. BuildDispatch then turns the
 * value-to-target pairs into sorted, adjacent blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Core.Memory;

namespace NorlaRio.X64.Assembly.Switches;

/// <summary>
/// Decodes MSVC x64 switch dispatchers. It supports contiguous 32-bit relative
/// jump tables, and the common variant where a byte table maps selector values
/// into a dense list of case blocks.
/// </summary>
public static class SwitchDispatchDecoder
{
    /// <summary>
    /// Bitness passed to Iced for both the search window and the forward boundary scan.
    /// </summary>
    private const int Bitness = 64;

    /// <summary>
    /// Throwing wrapper over TryDecode; the exception message is whatever failure text TryDecode
    /// produced.
    /// </summary>
    public static SwitchDispatch Decode(
        ScanRegion region,
        ulong functionAddress,
        SwitchDispatchOptions? options = null,
        ILogger? logger = null)
    {
        if (!TryDecode(region, functionAddress, out SwitchDispatch? dispatch, out string? error, options, logger))
            throw new NotSupportedException(error ?? "No supported x64 switch dispatcher was found.");

        return dispatch!;
    }

    public static bool TryDecode(
        ScanRegion region,
        ulong functionAddress,
        out SwitchDispatch? dispatch,
        out string? error,
        SwitchDispatchOptions? options = null,
        ILogger? logger = null)
    {
        // A null region throws even from the Try method, and ValidateOptions throws on bad limits,
        // so only decoding failures come back as false.
        if (region is null)
            throw new ArgumentNullException(nameof(region));

        options ??= new SwitchDispatchOptions();
        ValidateOptions(options);
        dispatch = null;
        error = null;

        // One linear decode is shared by every candidate, so the dispatcher must fall within
        // MaxSearchBytes, MaxInstructions and any supplied function end, counted from
        // functionAddress.
        if (!TryDecodeInstructions(region, functionAddress, options, out List<Instruction> instructions, out error))
            return false;

        string? lastError = null;
        for (int i = 0; i < instructions.Count; i++)
        {
            Instruction jump = instructions[i];
            // Only jmp with a register operand is a candidate; memory-indirect forms such as jmp
            // qword ptr [table+reg*8] are not matched.
            if (jump.Mnemonic != Mnemonic.Jmp || jump.Op0Kind != OpKind.Register)
                continue;

            // The first candidate that decodes completely wins and later jumps are not examined.
            if (TryDecodeCandidate(region, functionAddress, instructions, i, options, out dispatch, out string? candidateError))
            {
                logger?.LogDebug(
                    "Decoded {Layout} x64 switch at 0x{DispatchAddress:X16}: {CaseCount} selector values, {BlockCount} blocks.",
                    dispatch!.Layout,
                    dispatch.DispatchAddress,
                    dispatch.CaseCount,
                    dispatch.Blocks.Count);
                return true;
            }

            // Each rejected candidate overwrites the previous reason, so only the last one is
            // reported.
            lastError = candidateError;
        }

        // The generic message appears only when the window contained no register jump at all.
        error = lastError ?? $"No supported x64 switch dispatcher was found within {options.MaxSearchBytes} bytes of 0x{functionAddress:X16}.";
        logger?.LogWarning("{SwitchDecodeError}", error);
        return false;
    }

    /// <summary>
    /// Matches backwards from the jump, skipping NOPs between steps: jmp r; add r, base; movsxd r64
    /// or mov r32 from [base + index*4 + disp]; optionally movzx index from byte [base + selector +
    /// disp]. It then searches further back for the base LEA and the bounds check. Registers are
    /// compared by family, so eax and rax count as the same register.
    /// </summary>
    private static bool TryDecodeCandidate(
        ScanRegion region,
        ulong functionAddress,
        IReadOnlyList<Instruction> instructions,
        int jumpIndex,
        SwitchDispatchOptions options,
        out SwitchDispatch? dispatch,
        out string? error)
    {
        dispatch = null;
        error = null;
        Instruction jump = instructions[jumpIndex];
        int targetFamily = GetGprFamily(jump.Op0Register);
        if (targetFamily < 0)
            return Fail("The indirect jump does not use a general-purpose register.", out error);

        // The add must be the nearest non-NOP before the jump; its destination is the jump
        // register and its source holds the table base.
        int addIndex = PreviousMeaningful(instructions, jumpIndex - 1);
        if (addIndex < 0)
            return Fail("The indirect jump has no preceding target-base addition.", out error);

        Instruction add = instructions[addIndex];
        if (add.Mnemonic != Mnemonic.Add
            || add.Op0Kind != OpKind.Register
            || add.Op1Kind != OpKind.Register
            || GetGprFamily(add.Op0Register) != targetFamily)
        {
            return Fail("The indirect jump is not preceded by a supported relative-target addition.", out error);
        }

        int tableFamily = GetGprFamily(add.Op1Register);
        if (tableFamily < 0)
            return Fail("The jump-table base is not held in a general-purpose register.", out error);

        int loadIndex = PreviousMeaningful(instructions, addIndex - 1);
        if (loadIndex < 0)
            return Fail("The target addition has no preceding table load.", out error);

        Instruction load = instructions[loadIndex];
        // movsxd sign-extends each entry, so targets may lie below the base; a 32-bit mov
        // zero-extends, so entries are unsigned offsets. This choice decides how TryResolveTarget
        // applies each entry.
        bool signedEntries = load.Code == Code.Movsxd_r64_rm32;
        bool unsignedEntries = load.Code == Code.Mov_r32_rm32;
        if ((!signedEntries && !unsignedEntries)
            || load.Op0Kind != OpKind.Register
            || load.Op1Kind != OpKind.Memory
            || GetGprFamily(load.Op0Register) != targetFamily
            || GetGprFamily(load.MemoryBase) != tableFamily
            || load.MemoryIndex == Register.None
            || load.MemoryIndexScale != 4)
        {
            return Fail("The dispatcher does not use a supported 32-bit relative jump-table load.", out error);
        }

        // Without a byte map the table index register is the selector itself.
        int selectorFamily = GetGprFamily(load.MemoryIndex);
        int boundsIndex = PreviousMeaningful(instructions, loadIndex - 1);
        bool byteMapped = false;
        Instruction mappingLoad = default;

        if (boundsIndex >= 0)
        {
            // The instruction before the table load counts as a byte map only if it writes the
            // table index from [base + selector*1 + disp]; otherwise boundsIndex still points at
            // it as the start of the backward searches.
            Instruction candidateMappingLoad = instructions[boundsIndex];
            if (IsByteMappingLoad(candidateMappingLoad)
                && candidateMappingLoad.Op0Kind == OpKind.Register
                && candidateMappingLoad.Op1Kind == OpKind.Memory
                && GetGprFamily(candidateMappingLoad.Op0Register) == selectorFamily
                && GetGprFamily(candidateMappingLoad.MemoryBase) == tableFamily
                && candidateMappingLoad.MemoryIndex != Register.None
                && candidateMappingLoad.MemoryIndexScale == 1)
            {
                byteMapped = true;
                mappingLoad = candidateMappingLoad;
                // With a byte map the bounds check guards the map's index rather than the table
                // index, so the selector moves to that register and the searches start one
                // instruction earlier.
                selectorFamily = GetGprFamily(candidateMappingLoad.MemoryIndex);
                boundsIndex = PreviousMeaningful(instructions, boundsIndex - 1);
            }
        }

        if (selectorFamily < 0)
            return Fail("The table selector is not a general-purpose register.", out error);

        // Both backward searches start from the same index, so the LEA and the bounds check may
        // appear in either order within MaximumLookbackInstructions non-NOP instructions.
        if (!TryFindRipRelativeBase(instructions, boundsIndex, tableFamily, options.MaximumLookbackInstructions, out ulong entryBaseAddress))
            return Fail("The relative jump-table base was not established by a nearby RIP-relative LEA.", out error);

        if (!TryFindBounds(instructions, boundsIndex, selectorFamily, options.MaximumLookbackInstructions,
            out long minimumCaseValue, out int caseCount, out ulong defaultTargetAddress, out error))
        {
            return false;
        }

        // The limit is applied before any entry is read from the region.
        if (caseCount > options.MaxCaseCount)
            return Fail($"The dispatcher describes {caseCount} selector values, exceeding the configured limit of {options.MaxCaseCount}.", out error);

        // Both table displacements are relative to the LEA address, not to RIP: a base of
        // 0x140000000 with displacement 0x2000 puts the table at 0x140002000.
        ulong tableAddress = entryBaseAddress + load.MemoryDisplacement64;
        ulong? mappingAddress = byteMapped
            ? entryBaseAddress + mappingLoad.MemoryDisplacement64
            : null;

        var resolvedCases = new List<KeyValuePair<long, ulong>>(caseCount);
        for (int caseOffset = 0; caseOffset < caseCount; caseOffset++)
        {
            // Selector offset k stands for case value minimumCaseValue + k; in the direct layout
            // it is also the table slot.
            int entryIndex = caseOffset;
            if (mappingAddress is not null)
            {
                // In the byte-mapped layout the map byte at offset k picks the table slot, so many
                // selector values can share one entry and slots never exceed 255.
                if (!TryAddUnsigned(mappingAddress.Value, (ulong)caseOffset, out ulong mappingOperandAddress)
                    || !TryReadByte(region, mappingOperandAddress, out byte normalizedEntry))
                {
                    return Fail($"The byte mapping entry for selector index {caseOffset} lies outside the scan region.", out error);
                }

                entryIndex = normalizedEntry;
            }

            // Entries are 4 bytes wide, matching the scale of 4 required of the load.
            ulong tableEntryOffset = (ulong)entryIndex * 4UL;
            if (!TryAddUnsigned(tableAddress, tableEntryOffset, out ulong entryAddress)
                || !TryReadUInt32(region, entryAddress, out uint rawEntry))
            {
                return Fail($"Jump-table entry {entryIndex} lies outside the scan region.", out error);
            }

            if (!TryResolveTarget(entryBaseAddress, rawEntry, signedEntries, out ulong targetAddress))
                return Fail($"Jump-table entry {entryIndex} overflows the virtual-address range.", out error);

            // Targets are only checked against the region here; the function-end check waits until
            // the end is known.
            if (!Contains(region, targetAddress, 1))
                return Fail($"Jump-table entry {entryIndex} resolves outside the scan region to 0x{targetAddress:X16}.", out error);

            // Guards the sum below so the case key cannot wrap past long.MaxValue.
            if (minimumCaseValue > long.MaxValue - caseOffset)
                return Fail("The normalized selector values overflow Int64.", out error);

            resolvedCases.Add(new KeyValuePair<long, ulong>(minimumCaseValue + caseOffset, targetAddress));
        }

        if (!Contains(region, defaultTargetAddress, 1))
            return Fail($"The default target 0x{defaultTargetAddress:X16} lies outside the scan region.", out error);

        // The highest target start, the default included, is the block whose end becomes the
        // function end.
        ulong maximumTargetStart = defaultTargetAddress;
        foreach (KeyValuePair<long, ulong> selectedCase in resolvedCases)
            maximumTargetStart = Math.Max(maximumTargetStart, selectedCase.Value);

        // A zero FunctionEndAddressExclusive means none was supplied, so the end is inferred by
        // scanning forward from the last block.
        ulong functionEnd = options.FunctionEndAddressExclusive;
        if (functionEnd == 0 && !TryFindLinearBlockEnd(region, maximumTargetStart, options, out functionEnd))
        {
            return Fail(
                $"Could not determine the end of the final switch block at 0x{maximumTargetStart:X16}; provide FunctionEndAddressExclusive explicitly.",
                out error);
        }

        // The end must lie after the last target start and no more than one byte past the region,
        // otherwise the final block would be empty or out of range.
        if (functionEnd <= maximumTargetStart || !ContainsEnd(region, functionEnd))
            return Fail("The supplied or detected function end does not contain every switch target.", out error);

        dispatch = BuildDispatch(
            functionAddress,
            jump.IP,
            functionEnd,
            minimumCaseValue,
            checked(minimumCaseValue + caseCount - 1),
            defaultTargetAddress,
            tableAddress,
            entryBaseAddress,
            mappingAddress,
            byteMapped ? SwitchTableLayout.ByteMapped : SwitchTableLayout.Direct,
            signedEntries ? SwitchTableEntryEncoding.SignedRelative32 : SwitchTableEntryEncoding.UnsignedRelative32,
            resolvedCases);
        return true;
    }

    /// <summary>
    /// Groups selector values by target address so each distinct target becomes one block, and adds
    /// the default target even when no in-range value reaches it. Sorted targets are laid end to
    /// end: each block ends where the next begins and the last ends at the function end. For
    /// example, 0x1040 for values 0 and 2, 0x1010 for value 1, default 0x1080 and end 0x10A0 give
    /// blocks 0x1010-0x1040, 0x1040-0x1080 and 0x1080-0x10A0.
    /// </summary>
    private static SwitchDispatch BuildDispatch(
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
        IReadOnlyList<KeyValuePair<long, ulong>> resolvedCases)
    {
        var valuesByTarget = new Dictionary<ulong, List<long>>();
        foreach (KeyValuePair<long, ulong> selectedCase in resolvedCases)
        {
            if (!valuesByTarget.TryGetValue(selectedCase.Value, out List<long>? values))
            {
                values = new List<long>();
                valuesByTarget.Add(selectedCase.Value, values);
            }

            // Values are appended in resolvedCases order, which is ascending selector order.
            values.Add(selectedCase.Key);
        }

        // An empty value list marks a default block that no table entry reaches.
        if (!valuesByTarget.ContainsKey(defaultTargetAddress))
            valuesByTarget.Add(defaultTargetAddress, new List<long>());

        var targets = new List<ulong>(valuesByTarget.Keys);
        targets.Sort();
        var blocks = new List<SwitchCaseBlock>(targets.Count);
        var blocksByAddress = new Dictionary<ulong, SwitchCaseBlock>(targets.Count);
        for (int i = 0; i < targets.Count; i++)
        {
            ulong start = targets[i];
            ulong end = i + 1 < targets.Count ? targets[i + 1] : functionEndAddressExclusive;
            ReadOnlyCollection<long> values = valuesByTarget[start].AsReadOnly();
            // The default flag is set by start address, so cases that jump to the default target
            // share that block and appear in its values.
            var block = new SwitchCaseBlock(start, end, values, start == defaultTargetAddress);
            blocks.Add(block);
            blocksByAddress.Add(start, block);
        }

        var casesByValue = new Dictionary<long, SwitchCaseBlock>(resolvedCases.Count);
        // Selector values are distinct, so Add never meets a duplicate, and each value points at
        // the shared block object.
        foreach (KeyValuePair<long, ulong> selectedCase in resolvedCases)
            casesByValue.Add(selectedCase.Key, blocksByAddress[selectedCase.Value]);

        return new SwitchDispatch(
            functionAddress,
            dispatchAddress,
            functionEndAddressExclusive,
            minimumCaseValue,
            maximumCaseValue,
            defaultTargetAddress,
            tableAddress,
            entryBaseAddress,
            mappingTableAddress,
            layout,
            entryEncoding,
            blocks.AsReadOnly(),
            new ReadOnlyDictionary<long, SwitchCaseBlock>(casesByValue),
            blocksByAddress[defaultTargetAddress]);
    }

    /// <summary>
    /// Decodes forward from the search address and stops at the window end, at MaxInstructions, at
    /// the first invalid encoding, or at an int3, which is kept as the last instruction.
    /// </summary>
    private static bool TryDecodeInstructions(
        ScanRegion region,
        ulong address,
        SwitchDispatchOptions options,
        out List<Instruction> instructions,
        out string? error)
    {
        instructions = new List<Instruction>();
        error = null;
        if (!TryGetOffset(region, address, 1, out int offset))
            return Fail($"The switch search address 0x{address:X16} lies outside the scan region.", out error);

        // The window is the smaller of MaxSearchBytes and the bytes left in the region, clipped
        // further by any supplied function end.
        int length = Math.Min(options.MaxSearchBytes, region.Length - offset);
        if (options.FunctionEndAddressExclusive != 0)
        {
            if (options.FunctionEndAddressExclusive <= address)
                return Fail("FunctionEndAddressExclusive must be greater than the switch search address.", out error);

            ulong availableBytes = options.FunctionEndAddressExclusive - address;
            if (availableBytes < (ulong)length)
                length = checked((int)availableBytes);
        }

        byte[] bytes = region.Span.Slice(offset, length).ToArray();
        // The decoder IP starts at the search address, so branch targets and RIP-relative
        // addresses come out as virtual addresses rather than offsets into the copied array.
        var decoder = Decoder.Create(Bitness, new ByteArrayCodeReader(bytes), address);
        int decodedLength = 0;
        while (decodedLength < length && instructions.Count < options.MaxInstructions)
        {
            Instruction instruction = decoder.Decode();
            if (decoder.LastError != DecoderError.None || instruction.IsInvalid)
                break;

            instructions.Add(instruction);
            decodedLength += instruction.Length;
            if (instruction.Code == Code.Int3)
                break;
        }

        // Fails only when not even one instruction decoded.
        return instructions.Count != 0 || Fail($"No x64 instructions could be decoded at 0x{address:X16}.", out error);
    }

    /// <summary>
    /// Walks backwards from startIndex for the nearest LEA that writes the base register family
    /// from a RIP-relative operand. Only non-NOP instructions count against maximumLookback. The
    /// IPRelativeMemoryAddress it returns is already absolute.
    /// </summary>
    private static bool TryFindRipRelativeBase(
        IReadOnlyList<Instruction> instructions,
        int startIndex,
        int baseRegister,
        int maximumLookback,
        out ulong baseAddress)
    {
        baseAddress = 0;
        int inspected = 0;
        for (int i = startIndex; i >= 0 && inspected < maximumLookback; i--)
        {
            Instruction instruction = instructions[i];
            if (instruction.Mnemonic == Mnemonic.Nop)
                continue;

            inspected++;
            if (instruction.Mnemonic == Mnemonic.Lea
                && instruction.Op0Kind == OpKind.Register
                && GetGprFamily(instruction.Op0Register) == baseRegister
                && instruction.IsIPRelativeMemoryOperand)
            {
                baseAddress = instruction.IPRelativeMemoryAddress;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks backwards for a ja or jae whose preceding instruction is cmp selector, imm, following
    /// register copies so the traced register can differ from the table index. ja lets the
    /// immediate itself through (count = imm + 1), while jae excludes it (count = imm), and the
    /// branch target becomes the default. A sub selector, imm right before the cmp sets the
    /// minimum; without one it stays 0. Example: sub ecx, 3; cmp ecx, 4; ja L gives 5 values, cases
    /// 3..7.
    /// </summary>
    private static bool TryFindBounds(
        IReadOnlyList<Instruction> instructions,
        int startIndex,
        int selectorRegister,
        int maximumLookback,
        out long minimumCaseValue,
        out int caseCount,
        out ulong defaultTargetAddress,
        out string? error)
    {
        minimumCaseValue = 0;
        caseCount = 0;
        defaultTargetAddress = 0;
        error = null;
        int traceRegister = selectorRegister;

        int inspected = 0;
        for (int i = startIndex; i >= 0 && inspected < maximumLookback; i--)
        {
            Instruction instruction = instructions[i];
            if (instruction.Mnemonic == Mnemonic.Nop)
                continue;

            inspected++;
            if (TryTraceRegisterCopy(instruction, traceRegister, out int sourceRegister))
            {
                traceRegister = sourceRegister;
                continue;
            }

            // A ja or jae not preceded by a matching cmp is passed over and the walk continues.
            if ((instruction.Mnemonic == Mnemonic.Ja || instruction.Mnemonic == Mnemonic.Jae)
                && IsNearBranch(instruction))
            {
                int compareIndex = PreviousMeaningful(instructions, i - 1);
                if (compareIndex >= 0)
                {
                    Instruction compare = instructions[compareIndex];
                    if (compare.Mnemonic == Mnemonic.Cmp
                        && compare.Op0Kind == OpKind.Register
                        && GetGprFamily(compare.Op0Register) == traceRegister
                        && TryGetUnsignedImmediate(compare, 1, out ulong count))
                    {
                        // imm + 1 would wrap to zero when the immediate is all ones.
                        if (instruction.Mnemonic == Mnemonic.Ja && count == ulong.MaxValue)
                            return Fail("The switch upper bound overflows its selector count.", out error);

                        ulong totalCount = instruction.Mnemonic == Mnemonic.Jae ? count : count + 1UL;
                        // Zero and counts beyond int range are rejected here; MaxCaseCount is
                        // checked by the caller.
                        if (totalCount == 0 || totalCount > int.MaxValue)
                            return Fail("The switch bounds produce an unsupported selector count.", out error);

                        int minimumIndex = PreviousMeaningful(instructions, compareIndex - 1);
                        if (minimumIndex >= 0)
                        {
                            Instruction minimum = instructions[minimumIndex];
                            // A sub whose immediate exceeds long.MaxValue is ignored and leaves
                            // the minimum at 0.
                            if (minimum.Mnemonic == Mnemonic.Sub
                                && minimum.Op0Kind == OpKind.Register
                                && GetGprFamily(minimum.Op0Register) == traceRegister
                                && TryGetUnsignedImmediate(minimum, 1, out ulong minimum64)
                                && minimum64 <= long.MaxValue)
                            {
                                minimumCaseValue = (long)minimum64;
                            }
                        }

                        caseCount = (int)totalCount;
                        defaultTargetAddress = instruction.NearBranchTarget;
                        return true;
                    }
                }
            }
        }

        return Fail("No supported unsigned bounds check was found for the jump-table selector.", out error);
    }

    /// <summary>
    /// Reports the source family when mov, movsxd, movsx or movzx copies one register into the
    /// traced one; while tracing eax, mov eax, ecx moves the trace to ecx for earlier instructions.
    /// </summary>
    private static bool TryTraceRegisterCopy(Instruction instruction, int destinationRegister, out int sourceRegister)
    {
        sourceRegister = -1;
        bool isCopy = instruction.Mnemonic == Mnemonic.Mov
            || instruction.Mnemonic == Mnemonic.Movsxd
            || instruction.Mnemonic == Mnemonic.Movsx
            || instruction.Mnemonic == Mnemonic.Movzx;
        if (!isCopy
            || instruction.Op0Kind != OpKind.Register
            || instruction.Op1Kind != OpKind.Register
            || GetGprFamily(instruction.Op0Register) != destinationRegister)
        {
            return false;
        }

        sourceRegister = GetGprFamily(instruction.Op1Register);
        return sourceRegister >= 0;
    }

    /// <summary>
    /// Scans forward from the last block's start and records the farthest forward branch target
    /// seen so far. It stops at an int3 or a ret or jump that lies at or past that point, which
    /// keeps blocks containing internal forward branches whole. A decode error returns false
    /// instead of guessing.
    /// </summary>
    private static bool TryFindLinearBlockEnd(
        ScanRegion region,
        ulong startAddress,
        SwitchDispatchOptions options,
        out ulong endAddressExclusive)
    {
        endAddressExclusive = 0;
        if (!TryGetOffset(region, startAddress, 1, out int offset))
            return false;

        int length = Math.Min(options.MaxBoundaryBytes, region.Length - offset);
        byte[] bytes = region.Span.Slice(offset, length).ToArray();
        var decoder = Decoder.Create(Bitness, new ByteArrayCodeReader(bytes), startAddress);

        ulong boundaryEnd = startAddress;
        int decodedLength = 0;
        int decodedCount = 0;
        while (decodedLength < length && decodedCount < options.MaxBoundaryInstructions)
        {
            Instruction instruction = decoder.Decode();
            if (decoder.LastError != DecoderError.None || instruction.IsInvalid)
                return false;

            decodedLength += instruction.Length;
            decodedCount++;
            if ((instruction.FlowControl == FlowControl.UnconditionalBranch
                    || instruction.FlowControl == FlowControl.ConditionalBranch)
                && IsNearBranch(instruction))
            {
                ulong target = instruction.NearBranchTarget;
                // Only forward targets inside the scanned window extend the boundary; backward and
                // out-of-window targets are ignored.
                ulong searchEnd = startAddress + (ulong)length;
                if (target > boundaryEnd && target < searchEnd)
                    boundaryEnd = target;
            }

            // An int3 at or beyond every recorded forward target ends the block at the int3
            // itself, excluding the padding.
            if (instruction.Code == Code.Int3 && instruction.IP >= boundaryEnd)
            {
                endAddressExclusive = instruction.IP;
                return endAddressExclusive > startAddress;
            }

            // A ret or jump ends the scan only when no recorded target lies beyond it: a jne to
            // 0x1020 followed by ret at 0x1010 gives NextIP 0x1011, so scanning continues.
            if ((instruction.FlowControl == FlowControl.Return
                || instruction.FlowControl == FlowControl.UnconditionalBranch
                || instruction.FlowControl == FlowControl.IndirectBranch)
                && instruction.NextIP > boundaryEnd)
            {
                endAddressExclusive = instruction.NextIP;
                return true;
            }
        }

        // Running out of bytes or instructions without a terminator fails, and the caller then
        // asks for an explicit function end.
        return false;
    }

    /// <summary>
    /// Returns the nearest index at or before index that is not a NOP, or -1 when none remain;
    /// callers pass index - 1 to step past the current instruction.
    /// </summary>
    private static int PreviousMeaningful(IReadOnlyList<Instruction> instructions, int index)
    {
        while (index >= 0 && instructions[index].Mnemonic == Mnemonic.Nop)
            index--;

        return index;
    }

    /// <summary>
    /// Accepts every immediate operand kind and returns Iced's 64-bit immediate value; register,
    /// memory and missing operands give false.
    /// </summary>
    private static bool TryGetUnsignedImmediate(Instruction instruction, int operand, out ulong value)
    {
        value = 0;
        if (operand < 0 || operand >= instruction.OpCount)
            return false;

        OpKind kind = instruction.GetOpKind(operand);
        if (kind != OpKind.Immediate8 && kind != OpKind.Immediate16 && kind != OpKind.Immediate32
            && kind != OpKind.Immediate64 && kind != OpKind.Immediate8to16 && kind != OpKind.Immediate8to32
            && kind != OpKind.Immediate8to64 && kind != OpKind.Immediate32to64)
        {
            return false;
        }

        value = instruction.GetImmediate(operand);
        return true;
    }

    private static bool TryReadByte(ScanRegion region, ulong address, out byte value)
    {
        value = 0;
        if (!TryGetOffset(region, address, 1, out int offset))
            return false;

        value = region.Span[offset];
        return true;
    }

    private static bool TryReadUInt32(ScanRegion region, ulong address, out uint value)
    {
        value = 0;
        if (!TryGetOffset(region, address, 4, out int offset))
            return false;

        ReadOnlySpan<byte> span = region.Span.Slice(offset, 4);
        // Bytes are assembled little-endian, so 10 20 30 40 reads as 0x40302010.
        value = span[0] | ((uint)span[1] << 8) | ((uint)span[2] << 16) | ((uint)span[3] << 24);
        return true;
    }

    /// <summary>
    /// Converts a virtual address to an offset into region.Span. It fails when the address lies
    /// below the base, when the offset exceeds int range, or when length bytes from it would run
    /// past the region end.
    /// </summary>
    private static bool TryGetOffset(ScanRegion region, ulong address, int length, out int offset)
    {
        offset = 0;
        if (length < 0 || address < region.BaseAddress)
            return false;

        ulong relative = address - region.BaseAddress;
        if (relative > int.MaxValue || (ulong)((long)relative + length) > (ulong)region.Length)
            return false;

        offset = (int)relative;
        return true;
    }

    private static bool Contains(ScanRegion region, ulong address, int length)
    {
        return TryGetOffset(region, address, length, out _);
    }

    /// <summary>
    /// Unlike Contains, this accepts the address one past the last byte, as a half-open end
    /// requires.
    /// </summary>
    private static bool ContainsEnd(ScanRegion region, ulong endAddressExclusive)
    {
        return endAddressExclusive >= region.BaseAddress
            && endAddressExclusive - region.BaseAddress <= (ulong)region.Length;
    }

    /// <summary>
    /// Unsigned entries are added to the base. Signed entries are reinterpreted as int, so
    /// 0xFFFFFFF0 becomes -16 and yields base - 16. The magnitude is negated in long so that
    /// int.MinValue does not overflow, and results below zero or above ulong.MaxValue return false.
    /// </summary>
    private static bool TryResolveTarget(ulong baseAddress, uint rawEntry, bool signed, out ulong targetAddress)
    {
        if (!signed)
            return TryAddUnsigned(baseAddress, rawEntry, out targetAddress);

        int displacement = unchecked((int)rawEntry);
        if (displacement >= 0)
            return TryAddUnsigned(baseAddress, unchecked((uint)displacement), out targetAddress);

        ulong magnitude = unchecked((ulong)(-(long)displacement));
        if (baseAddress < magnitude)
        {
            targetAddress = 0;
            return false;
        }

        targetAddress = baseAddress - magnitude;
        return true;
    }

    /// <summary>
    /// Overflow-checked addition that reports failure instead of wrapping.
    /// </summary>
    private static bool TryAddUnsigned(ulong left, ulong right, out ulong result)
    {
        if (left > ulong.MaxValue - right)
        {
            result = 0;
            return false;
        }

        result = left + right;
        return true;
    }

    private static bool IsNearBranch(Instruction instruction)
    {
        return instruction.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64;
    }

    private static bool IsByteMappingLoad(Instruction instruction)
    {
        // Only zero-extending byte loads into a 32- or 64-bit register qualify as the map read.
        return instruction.Code is Code.Movzx_r32_rm8 or Code.Movzx_r64_rm8;
    }

    /// <summary>
    /// Collapses every width of a general-purpose register to an index 0-15, so al, eax and rax all
    /// give 0; the legacy high bytes map to their full register. Anything else, Register.None
    /// included, gives -1, which callers treat as no match.
    /// </summary>
    private static int GetGprFamily(Register register)
    {
        return register switch
        {
            Register.AL or Register.AX or Register.EAX or Register.RAX or Register.AH => 0,
            Register.CL or Register.CX or Register.ECX or Register.RCX or Register.CH => 1,
            Register.DL or Register.DX or Register.EDX or Register.RDX or Register.DH => 2,
            Register.BL or Register.BX or Register.EBX or Register.RBX or Register.BH => 3,
            Register.SPL or Register.SP or Register.ESP or Register.RSP => 4,
            Register.BPL or Register.BP or Register.EBP or Register.RBP => 5,
            Register.SIL or Register.SI or Register.ESI or Register.RSI => 6,
            Register.DIL or Register.DI or Register.EDI or Register.RDI => 7,
            Register.R8L or Register.R8W or Register.R8D or Register.R8 => 8,
            Register.R9L or Register.R9W or Register.R9D or Register.R9 => 9,
            Register.R10L or Register.R10W or Register.R10D or Register.R10 => 10,
            Register.R11L or Register.R11W or Register.R11D or Register.R11 => 11,
            Register.R12L or Register.R12W or Register.R12D or Register.R12 => 12,
            Register.R13L or Register.R13W or Register.R13D or Register.R13 => 13,
            Register.R14L or Register.R14W or Register.R14D or Register.R14 => 14,
            Register.R15L or Register.R15W or Register.R15D or Register.R15 => 15,
            _ => -1
        };
    }

    /// <summary>
    /// Stores the message and returns false, so call sites can write return Fail(...).
    /// </summary>
    private static bool Fail(string message, out string? error)
    {
        error = message;
        return false;
    }

    /// <summary>
    /// Throws for non-positive limits. FunctionEndAddressExclusive is not checked here because 0
    /// means infer; other values are checked once decoding starts.
    /// </summary>
    private static void ValidateOptions(SwitchDispatchOptions options)
    {
        if (options.MaxSearchBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "MaxSearchBytes must be positive.");

        if (options.MaxInstructions <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "MaxInstructions must be positive.");

        if (options.MaxCaseCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "MaxCaseCount must be positive.");

        if (options.MaxBoundaryBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "MaxBoundaryBytes must be positive.");

        if (options.MaxBoundaryInstructions <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "MaxBoundaryInstructions must be positive.");

        if (options.MaximumLookbackInstructions <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "MaximumLookbackInstructions must be positive.");
    }
}
