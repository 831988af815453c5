/*
 * Declares two source-generated ILogger extension methods: an information event with a target
 * address and length, and a debug event for each written byte with its position.
 */
using Microsoft.Extensions.Logging;

namespace NorlaRio.Core.Logging;

public static partial class CodeWriterLog
{
    /// <summary>
    /// The X16 format prints the address as sixteen zero-padded hex digits.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Creating with target {Address:X16}, length={Length}",
        EventId = 12)]
    public static partial void CodeWriterCreated(this ILogger logger, ulong address, int length);

    /// <summary>
    /// Logged at Debug level, so these per-byte entries are skipped unless Debug is enabled.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "Written byte {ByteValue} to {Position}/{Length} at {Address:X16}",
        EventId = 13)]
    public static partial void CodeWriterWriteByte(this ILogger logger, byte byteValue, int position, int length, ulong address);
}
