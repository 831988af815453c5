/*
 * Exposes the region's backing memory as a read-only span and its length.
 */
using System;

namespace NorlaRio.Core.Memory
{
    public sealed partial class ScanRegion
    {
        public ReadOnlySpan<byte> Span => _memory.Span;

        public int Length => _memory.Length;
    }
}
