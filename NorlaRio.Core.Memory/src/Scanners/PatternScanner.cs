using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NorlaRio.Core.Memory.Scanners;

/// <summary>
/// Provides methods for scanning memory for byte patterns with mask support.
/// </summary>
public static class PatternScanner
{
    /// <summary>
    /// Scans the specified byte span for a pattern that matches the given pattern and mask.
    /// </summary>
    /// <param name="span">The byte span to scan.</param>
    /// <param name="pattern">The byte pattern to search for.</param>
    /// <param name="mask">The mask string where '?' represents wildcard bytes.</param>
    /// <returns>
    /// The lowest index of the first match, or -1 if no match was found.
    /// </returns>
    public static long FindPattern(ReadOnlySpan<byte> span, ReadOnlySpan<byte> pattern, string mask)
    {
        long spanLength = span.Length;
        int patternLength = pattern.Length;

        // A mask of a different length returns -1 rather than throwing.
        if (spanLength < patternLength || patternLength != mask.Length)
            return -1;

        int maskIndex = 0;
        for (long i = 0; i < spanLength; i++)
        {
            if (mask[maskIndex] == '?' || span[(int)i] == pattern[maskIndex])
            {
                maskIndex++;
                // For example, a 3-byte pattern completing at i = 7 starts at 5.
                if (maskIndex == patternLength)
                    return i - patternLength + 1;
            }
            else
            {
                // Mismatch: continue the scan one byte after the current window start.
                i -= maskIndex;
                maskIndex = 0;
            }
        }

        return -1;
    }

    /// <summary>
    /// Scans the specified byte span for a pattern given as a parsed AOB pattern string
    /// (e.g. "F3 0F 10 ?? ?? 00"), where "?" and "??" represent wildcard bytes.
    /// </summary>
    /// <param name="span">The byte span to scan.</param>
    /// <param name="patternString">The AOB pattern string to search for.</param>
    /// <returns>The lowest index of the first match, or -1 if no match was found or the pattern holds no bytes.</returns>
    public static long FindPattern(ReadOnlySpan<byte> span, string patternString)
    {
        (byte[] bytes, string mask) = ParsePatternString(patternString);

        // Empty only when no token parsed. An all-wildcard pattern still matches at 0 of any span
        // at least as long.
        if (bytes.Length == 0)
            return -1;

        return FindPattern(span, bytes, mask);
    }

    private static (byte[] Bytes, string Mask) ParsePatternString(string patternString)
    {
        // Only spaces separate tokens, so a tab or comma stays inside a token.
        string[] split = patternString.Split([' '], StringSplitOptions.RemoveEmptyEntries);

        List<byte> bytes = new(split.Length);
        StringBuilder mask = new(split.Length);

        foreach (string token in split)
        {
            if (token == "?" || token == "??")
            {
                bytes.Add(0);
                mask.Append('?');
                continue;
            }

            // Tokens that are neither wildcards nor bytes (such as "ZZ" or "100") are dropped
            // silently, and the remaining bytes close up. For example, "AA ZZ BB" searches for AA
            // followed directly by BB.
            if (byte.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte value))
            {
                bytes.Add(value);
                mask.Append('x');
            }
        }

        return (bytes.ToArray(), mask.ToString());
    }
}
