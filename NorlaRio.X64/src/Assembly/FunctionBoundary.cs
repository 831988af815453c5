/*
 * Decodes a 64-bit function linearly from its start address and reports its instructions, trimmed
 * byte length and whether a limit stopped the scan. Disassemble validates the options, caps the
 * read window and decodes until an end rule fires. IsNearBranch and IsTerminator drive the default
 * end rule, and TrimPadding strips trailing INT3/NOP instructions before the result is built.
 */
using System;
using System.Collections.Generic;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Core.Memory;

namespace NorlaRio.X64.Assembly;

/// <summary>Disassembles x64 functions into instruction lists.</summary>
public static class FunctionBoundary
{
    /// <summary>Disassembles a function from its address.</summary>
    /// <param name="address">Address of function start.</param>
    /// <param name="options">Disassembly options. Defaults to the original function-scan behavior.</param>
    /// <param name="logger">Optional logger. When a decodable scan reaches a read/instruction limit before a proven end, returned results are incomplete and a warning is emitted.</param>
    public static unsafe FunctionDisassembly Disassemble(ulong address, FunctionScanOptions? options = null, ILogger? logger = null)
    {
        if (address == 0)
            throw new ArgumentOutOfRangeException(nameof(address));

        options ??= FunctionScanOptions.Default;
        if (options.Bitness != 64)
            throw new ArgumentOutOfRangeException(nameof(options), "NorlaRio.X64 only decodes 64-bit functions.");
        if (options.MaxBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "Function scan byte limit must be positive.");
        if (options.MaxInstructions <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "Function scan instruction limit must be positive.");

        int maxBytes = options.MaxBytes;
        bool enforceExactEnd = false;
        // An exclusive end within the byte limit shrinks the read window to exactly that span,
        // while an end beyond it leaves MaxBytes in force; for example, start 0x1000, end 0x1040
        // and limit 0x10000 give maxBytes 0x40.
        if (options.EndAddressExclusive != 0)
        {
            if (options.EndAddressExclusive <= address)
                throw new ArgumentOutOfRangeException(nameof(options), "The exclusive end address must be greater than the start address.");
            ulong distance = options.EndAddressExclusive - address;
            if (distance <= (ulong)maxBytes)
            {
                maxBytes = checked((int)distance);
                enforceExactEnd = true;
            }
        }

        var instructionBytes = new MemoryCodeReader((byte*)address, maxBytes);
        var decoder = Decoder.Create(options.Bitness, instructionBytes, address);

        var functionContext = new List<Instruction>(capacity: 0x100);
        // Branch targets at or past the read window are ignored, so a jump out to other code
        // cannot stretch the end.
        ulong maxBranchAddress = address + (ulong)maxBytes;
        ulong endAddress = address;
        int bytesDecoded = 0;
        // Starts true, and only an end rule clears it, so leaving the loop at a limit or on a
        // decode error keeps it set.
        bool limitReached = true;

        while (bytesDecoded < maxBytes && functionContext.Count < options.MaxInstructions)
        {
            Instruction instruction = decoder.Decode();
            if (decoder.LastError != DecoderError.None || instruction.IsInvalid)
                break;

            functionContext.Add(instruction);
            bytesDecoded += instruction.Length;

            if (enforceExactEnd && instruction.NextIP >= options.EndAddressExclusive)
            {
                limitReached = false;
                break;
            }

            // FirstInt3 mode ignores branches and stops only at an INT3; every other mode falls
            // through to the branch-tracking rule below.
            if (options.EndDetection == FunctionEndDetection.FirstInt3)
            {
                if (instruction.Code == Code.Int3)
                {
                    limitReached = false;
                    break;
                }
                continue;
            }

            // endAddress tracks the farthest forward near-branch target; for example, a jcc at
            // 0x1010 to 0x1080 keeps a ret at 0x1030 (NextIP 0x1031) from ending the scan.
            if (IsNearBranch(instruction))
            {
                ulong target = instruction.NearBranchTarget;
                if (target > endAddress && target > address && target < maxBranchAddress)
                    endAddress = target;
            }
            // A terminator ends the function only when no recorded branch target is at or after
            // the following address.
            if (IsTerminator(instruction) && instruction.NextIP > endAddress)
            {
                limitReached = false;
                break;
            }
        }

        // Consuming the whole capped window in exact-end mode counts as a proven end, not a
        // truncation.
        if (enforceExactEnd && bytesDecoded >= maxBytes)
            limitReached = false;
        if (limitReached && logger is not null)
            logger.LogWarning("Disassembly of 0x{Address:X16} stopped at a limit ({ByteCount} bytes, {InstructionCount} instructions) without reaching a function terminator. Results are incomplete.", address, bytesDecoded, functionContext.Count);

        // Trimming runs after the limit check, so ByteLength shrinks by the removed bytes while
        // Truncated reflects the raw scan.
        int trailingPaddingBytes = 0;
        if (options.TrimTrailingPadding)
            trailingPaddingBytes = TrimPadding(functionContext);
        int trimmedByteLength = bytesDecoded - trailingPaddingBytes;
        return new FunctionDisassembly(functionContext, address, trimmedByteLength, limitReached);
    }

    private static bool IsNearBranch(in Instruction instruction)
    {
        // Far/indirect branches, including register branches, cannot be classified as within this function without control-flow reconstruction.
        return (instruction.FlowControl == FlowControl.ConditionalBranch || instruction.FlowControl == FlowControl.UnconditionalBranch)
            && (instruction.Op0Kind is OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64);
    }

    /// <summary>
    /// Calls and conditional branches continue the scan; only INT3, returns and iced's
    /// UnconditionalBranch class stop it.
    /// </summary>
    private static bool IsTerminator(in Instruction instruction)
    {
        return instruction.Code == Code.Int3
            || instruction.FlowControl is FlowControl.UnconditionalBranch or FlowControl.Return;
    }

    /// <summary>Pops INT3/NOP padding off the end. Compilers pad functions to 16 bytes.</summary>
    private static int TrimPadding(List<Instruction> instructions)
    {
        int removed = 0;
        // Walks backward and stops at the first instruction that is neither INT3 nor a NOP; for
        // example, ret, int3, int3 drops two bytes.
        for (int i = instructions.Count - 1; i >= 0; i--)
        {
            Instruction inst = instructions[i];
            if (inst.Code != Code.Int3 && inst.Mnemonic != Mnemonic.Nop)
                break;
            removed += inst.Length;
            instructions.RemoveAt(i);
        }
        return removed;
    }
}
