/*
 * Source-generated logging extensions on ILogger for the jmp-retargeting patch. The LoggerMessage
 * source generator writes each partial method's body from its attribute, with event IDs 28 to 34
 * at Information level. Message placeholders bind to the method parameters by name, ignoring case.
 */
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.X64.Hooks;

namespace NorlaRio.Core.Logging {
    /// <summary>Source-generated <see cref="X64JmpTargetPatch"/> log entries.</summary>
    public static partial class X64JmpTargetPatchLog {
        /// <summary>
        /// The enum parameter fills {Encoding} through its string form, so the message shows the
        /// member name rather than a number.
        /// </summary>
        [LoggerMessage(EventId = 28, Level = LogLevel.Information, Message = "Retargeted {Encoding} jmp at 0x{JumpAddress:X16} to 0x{NewTargetAddress:X16}.")]
        public static partial void JmpTargetRetargeted(this ILogger logger, X64JmpTargetPatch.JmpEncoding encoding, ulong jumpAddress, ulong newTargetAddress);

        [LoggerMessage(EventId = 29, Level = LogLevel.Information, Message = "Restored original bytes at 0x{JumpAddress:X16}.")]
        public static partial void JmpTargetRestored(this ILogger logger, ulong jumpAddress);

        [LoggerMessage(EventId = 30, Level = LogLevel.Information, Message = "Detected IndirectAbsolute (FF 25) at 0x{Address:X16}.")]
        public static partial void JmpTargetDetectedIndirectAbsolute(this ILogger logger, ulong address);

        [LoggerMessage(EventId = 31, Level = LogLevel.Information, Message = "Detected NearRelative (E9) at 0x{Address:X16}.")]
        public static partial void JmpTargetDetectedNearRelative(this ILogger logger, ulong address);

        [LoggerMessage(EventId = 32, Level = LogLevel.Information, Message = "Detected ShortRelative (EB) at 0x{Address:X16}.")]
        public static partial void JmpTargetDetectedShortRelative(this ILogger logger, ulong address);

        /// <summary>
        /// Records the decoded Iced mnemonic beside the encoding chosen for it.
        /// </summary>
        [LoggerMessage(EventId = 33, Level = LogLevel.Information, Message = "Iced fallback: detected {Encoding} at 0x{Address:X16} (mnemonic {Mnemonic}).")]
        public static partial void JmpTargetDetectedIcedFallback(this ILogger logger, X64JmpTargetPatch.JmpEncoding encoding, ulong address, Mnemonic mnemonic);

        /// <summary>
        /// The fixed count of 3 follows from the x86 encodings: EB plus a rel8 takes 2 bytes, and
        /// E9 plus a rel32 takes 5 bytes, so 5 − 2 = 3.
        /// </summary>
        [LoggerMessage(EventId = 34, Level = LogLevel.Information, Message = "Promoted EB short jmp at 0x{JumpAddress:X16} to E9 near jmp (consumed 3 bytes of INT3 padding).")]
        public static partial void JmpTargetPromotedShortJmp(this ILogger logger, ulong jumpAddress);
    }
}
