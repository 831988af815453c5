using System;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Core.Logging;

namespace NorlaRio.Core.Memory
{
    /// <summary>
    /// Same writing rules as OSMemoryCodeWriter, but memory protection is left alone. The target
    /// range must already be writable.
    /// </summary>
    public sealed unsafe class RawMemoryCodeWriter : CodeWriter
    {
        public byte* data;
        public int length;

        private int currentPosition;
        private readonly ILogger? _logger;

        public RawMemoryCodeWriter(byte* data, int length, ILogger? logger = null)
        {
            this._logger = logger;

            this.data = data;

            this.length = length;

            _logger?.CodeWriterCreated((ulong)data, length);
        }

        public RawMemoryCodeWriter(ReadOnlySpan<byte> data, ILogger? logger = null)
        {
            this._logger = logger;

            fixed (byte* ptr = &data.GetPinnableReference())
            {
                _logger?.CodeWriterCreated((ulong)ptr, data.Length);

                this.data = ptr;
            }

            length = data.Length;
        }

        public override void WriteByte(byte b)
        {
            _logger?.CodeWriterWriteByte(b, currentPosition, length, (ulong)data);

            // Bytes past length are dropped without error; Written stops at length, so a shorter
            // Written means the code was cut off.
            if (currentPosition >= length)
            {
                return;
            }

            data[currentPosition++] = b;
        }

        public int Written => currentPosition;
    }
}
