using System;

namespace NorlaRio.Core.Memory.Scanners;

/// <summary>
/// IDA-style byte signature. A mask of <c>0xFF</c> means the byte must match;
/// <c>0x00</c> means the byte is a wildcard. Storing the mask separately lets the
/// matcher do <c>(haystack ^ value) &amp; mask == 0</c> in one branch-free step instead of
/// walking option flags per byte.
/// </summary>
public sealed class CompiledPattern
{
    private CompiledPattern(string source, byte[] bytes, byte[] mask, int anchorIndex, int fingerprintStart)
    {
        Source = source;
        Bytes = bytes;
        Mask = mask;
        AnchorIndex = anchorIndex;
        FingerprintStart = fingerprintStart;
    }

    public string Source { get; }
    public byte[] Bytes { get; }
    public byte[] Mask { get; }
    public int AnchorIndex { get; }
    public byte AnchorByte => Bytes[AnchorIndex];
    public int Length => Bytes.Length;
    internal int FingerprintStart { get; }
    internal bool HasFingerprint => FingerprintStart >= 0;

    /// <summary>
    /// Accepts hex bytes and '?', '??' or '*' wildcards separated by spaces, tabs or commas. For
    /// example, '48 8B ?? 05' gives mask FF FF 00 FF. Hex tokens take no '0x' prefix.
    /// </summary>
    public static CompiledPattern Parse(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            throw new ArgumentException("Pattern is empty.", nameof(pattern));

        var tokens = pattern.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
        // Catches input made only of separators, such as ',,', which passes the whitespace check.
        if (tokens.Length == 0)
            throw new ArgumentException($"Pattern [{pattern}] contains no tokens.", nameof(pattern));

        var bytes = new byte[tokens.Length];
        var mask = new byte[tokens.Length];

        for (var i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (token is "?" or "??" or "*")
            {
                bytes[i] = 0;
                mask[i] = 0;
                continue;
            }

            if (!byte.TryParse(token, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                throw new ArgumentException(
                    $"Token [{token}] at index {i} in pattern [{pattern}] is neither a hex byte nor a wildcard.",
                    nameof(pattern));
            }

            bytes[i] = value;
            mask[i] = 0xFF;
        }

        var anchor = SelectAnchor(bytes, mask);
        if (anchor < 0)
            throw new ArgumentException($"Pattern [{pattern}] contains no literal bytes and would match everywhere.", nameof(pattern));

        var fingerprintStart = SelectFingerprint(bytes, mask, anchor);

        return new CompiledPattern(pattern, bytes, mask, anchor, fingerprintStart);
    }

    /// <summary>
    /// Matches against <paramref name="haystack"/> starting at <paramref name="start"/>.
    /// Returns false if any literal byte does not match or if the pattern runs off the
    /// end of the haystack.
    /// </summary>
    public unsafe bool MatchesAt(ReadOnlySpan<byte> haystack, int start)
    {
        // The unsigned compare rejects negative starts, and subtracting instead of adding cannot
        // overflow. With a 10-byte haystack, start 4 leaves 6 bytes, so a 7-byte pattern fails.
        if ((uint)start > (uint)haystack.Length || Bytes.Length > haystack.Length - start)
            return false;

        fixed (byte* basePtr = &haystack.GetPinnableReference())
            return MatchesAtUnchecked(basePtr + start);
    }

    /// <summary>
    /// The caller must guarantee Length readable bytes at candidate, because nothing is
    /// bounds-checked here. Compares in 8-, 4-, 2- and 1-byte steps; for example, an 11-byte
    /// pattern takes 8 + 2 + 1.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal unsafe bool MatchesAtUnchecked(byte* candidate)
    {
        fixed (byte* valuePtr = Bytes)
        fixed (byte* maskPtr = Mask)
        {
            var index = 0;
            var remaining = Bytes.Length;

            // Eight-byte reads are used only in a 64-bit process; a 32-bit process starts with
            // four-byte steps.
            if (IntPtr.Size == sizeof(ulong))
            {
                while (remaining >= sizeof(ulong))
                {
                    var current = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<ulong>(candidate + index);
                    var value = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<ulong>(valuePtr + index);
                    var mask = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<ulong>(maskPtr + index);
                    if (((current ^ value) & mask) != 0)
                        return false;

                    index += sizeof(ulong);
                    remaining -= sizeof(ulong);
                }
            }

            while (remaining >= sizeof(uint))
            {
                var current = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<uint>(candidate + index);
                var value = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<uint>(valuePtr + index);
                var mask = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<uint>(maskPtr + index);
                if (((current ^ value) & mask) != 0)
                    return false;

                index += sizeof(uint);
                remaining -= sizeof(uint);
            }

            while (remaining >= sizeof(ushort))
            {
                var current = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<ushort>(candidate + index);
                var value = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<ushort>(valuePtr + index);
                var mask = System.Runtime.CompilerServices.Unsafe.ReadUnaligned<ushort>(maskPtr + index);
                if (((current ^ value) & mask) != 0)
                    return false;

                index += sizeof(ushort);
                remaining -= sizeof(ushort);
            }

            // At most one byte can remain after the two-byte loop.
            if (remaining != 0 && ((candidate[index] ^ valuePtr[index]) & maskPtr[index]) != 0)
                return false;
        }

        return true;
    }

    public override string ToString() => Source;

    /// <summary>
    /// Lower frequency in real-world process memory means a rarer seed byte. The
    /// table is a curated prior rather than a per-scan frequency profile: scan order
    /// depends only on the pattern, never on haystack content.
    /// </summary>
    private static readonly int[] Frequency = BuildFrequencyTable();

    /// <summary>
    /// Picks the literal with the lowest weight as anchor, and ties keep the earliest index. Weight
    /// 1 is the table minimum, so it ends the search. For example, '48 8B 05' picks index 2.
    /// </summary>
    private static int SelectAnchor(byte[] bytes, byte[] mask)
    {
        var anchor = -1;
        var bestScore = int.MaxValue;
        for (var index = 0; index < bytes.Length; index++)
        {
            if (mask[index] == 0)
                continue;

            var score = Frequency[bytes[index]];
            if (score >= bestScore)
                continue;

            bestScore = score;
            anchor = index;
            if (score == 1)
                break;
        }

        return anchor;
    }

    /// <summary>
    /// Returns the start of a two-byte literal pair containing the anchor: anchor - 1 for the left
    /// neighbour, anchor for the right one, or -1 when neither neighbour is a literal. The rarer
    /// neighbour wins, and a tie keeps the left. For example, '48 8B 05' with anchor 2 gives 1.
    /// </summary>
    private static int SelectFingerprint(byte[] bytes, byte[] mask, int anchor)
    {
        var fingerprint = -1;
        var bestScore = int.MaxValue;
        if (anchor > 0 && mask[anchor - 1] != 0)
        {
            fingerprint = anchor - 1;
            bestScore = Frequency[bytes[anchor - 1]];
        }

        if (anchor + 1 < bytes.Length && mask[anchor + 1] != 0)
        {
            var score = Frequency[bytes[anchor + 1]];
            if (score < bestScore)
                fingerprint = anchor;
        }

        return fingerprint;
    }

    private static int[] BuildFrequencyTable()
    {
        // Bytes not set below keep weight 1 and count as rarest. Weights are only compared, never
        // summed, so only their order matters.
        var table = new int[256];
        for (var index = 0; index < table.Length; index++)
            table[index] = 1;

        // Zero padding, alignment NOP, INT3 runs are by far the most common bytes.
        table[0x00] = 1000;
        table[0xCC] = 400;
        table[0x90] = 200;
        table[0xFF] = 300;

        // x64 REX.W prefix and indirect call/jmp opcodes recur in nearly every
        // function. Demote them so the anchor lands on something discriminative.
        table[0x48] = 900;
        table[0x49] = 250;
        table[0x4C] = 250;
        table[0x4D] = 120;
        table[0x40] = 200;
        table[0x41] = 400;
        table[0x44] = 250;
        table[0x45] = 120;

        // Operand families whose low byte or modrm frequently collides with
        // neighbouring operands.
        table[0x8B] = 700;
        table[0x89] = 600;
        table[0x8D] = 300;
        table[0xE8] = 350;
        table[0xE9] = 150;
        table[0xEB] = 150;
        table[0x0F] = 400;
        table[0x84] = 300;
        table[0x85] = 300;
        table[0x74] = 250;
        table[0x75] = 250;
        table[0xC3] = 250;
        table[0x83] = 300;
        table[0x81] = 150;
        table[0x39] = 120;

        // Stack and register operand haystacks (LEA RBP-relative addressing).
        table[0x24] = 500;
        table[0x25] = 150;
        table[0x20] = 250;
        table[0x5C] = 200;
        table[0x54] = 200;
        table[0x4B] = 120;

        // Game-typical operand bytes seen in real code.
        table[0x10] = 200;
        table[0x08] = 200;

        // Tail-end literal setups: integers, frame ops, common padding.
        table[0x18] = 150;
        table[0x28] = 150;
        table[0x30] = 150;
        table[0x38] = 150;
        table[0x01] = 200;
        table[0x02] = 180;
        table[0x04] = 180;
        table[0xC4] = 150;
        table[0xEC] = 150;

        // Operand byte values that recur often in real games.
        table[0x56] = 150;
        table[0x57] = 150;
        table[0x5F] = 150;
        table[0x5E] = 150;
        table[0x5B] = 150;
        table[0x5D] = 150;
        table[0xC7] = 150;
        table[0x63] = 120;
        table[0xB8] = 120;

        return table;
    }
}
