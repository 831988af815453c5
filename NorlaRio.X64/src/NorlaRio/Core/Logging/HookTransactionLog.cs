/*
 * Declares ILogger extension methods that log a hook transaction: per-hook activation as direct or
 * aob, installation, the commit summary, rollback count and pattern-scan timing. The LoggerMessage
 * source generator writes each partial body, so formatting happens only when the level is enabled.
 */
using Microsoft.Extensions.Logging;

namespace NorlaRio.Core.Logging;

public static partial class HookTransactionLog
{
    /// <summary>
    /// At Trace level these per-hook address lines are skipped unless Trace is on. X16 pads to 16
    /// uppercase hex digits, so 0x7FF6 prints as 0x0000000000007FF6.
    /// </summary>
    [LoggerMessage(EventId = 17, Level = LogLevel.Trace, Message = "[{Name}] direct at 0x{Address:X16}.")]
    public static partial void HookTransactionActivateDirect(
        this ILogger logger,
        string name,
        ulong address);

    [LoggerMessage(EventId = 18, Level = LogLevel.Trace, Message = "[{Name}] aob at 0x{Address:X16}.")]
    public static partial void HookTransactionActivateAOB(
        this ILogger logger,
        string name,
        ulong address);

    [LoggerMessage(EventId = 19, Level = LogLevel.Trace, Message = "[{Name}] activating at 0x{Address:X16}.")]
    public static partial void HookTransactionActivate(
        this ILogger logger,
        string name,
        ulong address);

    [LoggerMessage(EventId = 20, Level = LogLevel.Information, Message = "[{Name}] installed at 0x{Address:X16}.")]
    public static partial void HookTransactionInstall(
        this ILogger logger,
        string name,
        ulong address);

    /// <summary>
    /// Placeholders bind to parameters by name, ignoring case, so ActivatedCount takes
    /// activatedCount. The generator reports an error for any placeholder with no matching
    /// parameter.
    /// </summary>
    [LoggerMessage(EventId = 21, Level = LogLevel.Information, Message = "Commit complete - [{ActivatedCount}] active, [{DescriptorsCount}] registered. [{ElapsedMilliseconds}]ms total.")]
    public static partial void HookTransactionCommitComplete(
        this ILogger logger,
        int activatedCount,
        int descriptorsCount,
        long elapsedMilliseconds);

    [LoggerMessage(EventId = 22, Level = LogLevel.Information, Message = "[{ActivatedCount}] hooks to rollback.")]
    public static partial void HookTransactionRollback(
        this ILogger logger,
        int activatedCount);

    [LoggerMessage(EventId = 23, Level = LogLevel.Information, Message = "{PatternDescriptors} patterns scanned in {ElapsedMilliseconds}ms.")]
    public static partial void HookTransactionScanPatterns(
        this ILogger logger,
        int patternDescriptors,
        long elapsedMilliseconds);
}
