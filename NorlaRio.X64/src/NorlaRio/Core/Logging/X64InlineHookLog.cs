/*
 * Source-generated Information-level extension methods on ILogger that log an inline hook's stub
 * compilation, enabling and disabling. Each message is tagged with the hook name, and addresses
 * are padded to 16 hex digits.
 */
using Microsoft.Extensions.Logging;

namespace NorlaRio.Core.Logging;

public static partial class X64InlineHookLog
{
    /// <summary>
    /// Event IDs 25 to 27 do not overlap the IDs used by the transaction and clone-hook log
    /// classes.
    /// </summary>
    [LoggerMessage(EventId = 25, Level = LogLevel.Information, Message = "[{Name}] compiled stub at 0x{AllocatedStubAddress:X16}, size: {StubCodeLength} bytes (target: 0x{TargetAddress:X16}).")]
    public static partial void InlineHookStubCompiled(
        this ILogger logger,
        string name,
        ulong allocatedStubAddress,
        int stubCodeLength,
        ulong targetAddress);

    /// <summary>
    /// Takes the target address before the stub address, the reverse of InlineHookStubCompiled, so
    /// callers passing arguments by position must follow this order.
    /// </summary>
    [LoggerMessage(EventId = 26, Level = LogLevel.Information, Message = "[{Name}] hook enabled at 0x{TargetAddress:X16}, stub 0x{AllocatedStubAddress:X16}.")]
    public static partial void InlineHookEnabled(
        this ILogger logger,
        string name,
        ulong targetAddress,
        ulong allocatedStubAddress);

    /// <summary>
    /// Logs only the target address; the stub address is not passed here.
    /// </summary>
    [LoggerMessage(EventId = 27, Level = LogLevel.Information, Message = "[{Name}] hook disabled at 0x{TargetAddress:X16}.")]
    public static partial void InlineHookDisabled(
        this ILogger logger,
        string name,
        ulong targetAddress);
}
