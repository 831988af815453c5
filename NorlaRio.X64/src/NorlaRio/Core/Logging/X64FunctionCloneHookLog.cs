/*
 * Declares generated ILogger extension methods that trace one named clone hook. They cover the
 * clone stub's allocation against a size estimate, disassembly, patch islands, BlockEncoder
 * output, the written stub, and enabling, failing to enable or disabling. The bracketed name tells
 * apart entries from different hooks.
 */
using Microsoft.Extensions.Logging;

namespace NorlaRio.Core.Logging;

public static partial class X64FunctionCloneHookLog
{
    /// <summary>
    /// The size carries a ~ because it is only the estimate. CloneStubWritten or CloneStubExceeded
    /// later reports the real length.
    /// </summary>
    [LoggerMessage(EventId = 3, Level = LogLevel.Information, Message = "[{Name}] allocated clone stub at 0x{CloneAddress:X16}, (~{EstimatedSize} bytes) for function 0x{FunctionAddress:X16}.")]
    public static partial void CloneStubAllocated(
        this ILogger logger,
        string name,
        ulong cloneAddress,
        int estimatedSize,
        ulong functionAddress);

    /// <summary>
    /// Logged after the overrun has happened. For example, 140 bytes written against an estimate of
    /// 128 means 12 bytes went past the estimate into whatever follows.
    /// </summary>
    [LoggerMessage(EventId = 4, Level = LogLevel.Warning, Message = "[{Name}] clone stub ({StubBytesLength} b) exceeded estimate ({EstimatedSize} b). Adjacent slab data may be corrupted: increase per-instruction budget.")]
    public static partial void CloneStubExceeded(
        this ILogger logger,
        string name,
        int stubBytesLength,
        int estimatedSize);

    [LoggerMessage(EventId = 5, Level = LogLevel.Information, Message = "[{Name}] clone stub written: {StubBytesLength} bytes.")]
    public static partial void CloneStubWritten(
        this ILogger logger,
        string name,
        int stubBytesLength);

    [LoggerMessage(EventId = 6, Level = LogLevel.Information, Message = "[{Name}] enabled: 0x{FunctionAddress:X16}, clone 0x{CloneAddress:X16}.")]
    public static partial void CloneHookEnabled(
        this ILogger logger,
        string name,
        ulong functionAddress,
        ulong cloneAddress);

    /// <summary>
    /// Error level, with both addresses so a failed enable can be matched to the earlier allocation
    /// entry for the same clone.
    /// </summary>
    [LoggerMessage(EventId = 7, Level = LogLevel.Error, Message = "[{Name}] failed to enable: 0x{FunctionAddress:X16}, clone 0x{CloneAddress:X16}.")]
    public static partial void CloneHookFailedToEnable(
        this ILogger logger,
        string name,
        ulong functionAddress,
        ulong cloneAddress);

    [LoggerMessage(EventId = 8, Level = LogLevel.Information, Message = "[{Name}] disabled: 0x{FunctionAddress:X16} restored")]
    public static partial void CloneHookDisabled(
        this ILogger logger,
        string name,
        ulong functionAddress);

    [LoggerMessage(EventId = 9, Level = LogLevel.Information, Message = "[{Name}] disassembled {InstructionCount} instructions ({ByteCount} bytes) from 0x{FunctionAddress:X16}.")]
    public static partial void CloneHookDisassembledInstructions(
        this ILogger logger,
        string name,
        int instructionCount,
        int byteCount,
        ulong functionAddress);

    /// <summary>
    /// suppressOriginal is a bool, so it prints as True or False.
    /// </summary>
    [LoggerMessage(EventId = 10, Level = LogLevel.Information, Message = "[{Name}] island for 0x{OriginalIP:X16} at 0x{IslandAddress:X16} ({IslandBytesLength} b, suppress={SuppressOriginal}).")]
    public static partial void CloneHookPatchIslandCreated(
        this ILogger logger,
        string name,
        ulong originalIP,
        ulong islandAddress,
        int islandBytesLength,
        bool suppressOriginal);

    /// <summary>
    /// Debug level, below the Information entries around it, so this line appears only when Debug
    /// logging is enabled.
    /// </summary>
    [LoggerMessage(EventId = 11, Level = LogLevel.Debug, Message = "[{Name}] BlockEncoder produced {ByteCount} bytes at 0x{CloneBase:X16}.")]
    public static partial void CloneHookBlockEncoderResult(
        this ILogger logger,
        string name,
        int byteCount,
        ulong cloneBase);
}
