/*
 * Lets an Iced encoder write bytes into a memory range without changing page protection, so the
 * range must already be writable. The ReadOnlyMemory constructor pins the memory, and only the
 * finalizer releases that pin. The pointer constructor pins nothing and opts out of finalization.
 */
using System;
using System.Buffers;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Core.Logging;

namespace NorlaRio.Core.Memory
{
    public sealed unsafe class RawMemoryCodeWriter : CodeWriter
    {
        public byte* data;
        public int length;

        private int currentPosition;
        private readonly ILogger? _logger;
        private MemoryHandle _pin;

        public RawMemoryCodeWriter(byte* data, int length, ILogger? logger = null)
        {
            this._logger = logger;

            this.data = data;

            this.length = length;

            _logger?.CodeWriterCreated((ulong)data, length);

            // Nothing is pinned here, so the finalizer has nothing to release.
            GC.SuppressFinalize(this);
        }

        /// <summary>Managed memory stays pinned until the writer is collected, so the GC cannot move it under the writer.</summary>
        public RawMemoryCodeWriter(ReadOnlyMemory<byte> data, ILogger? logger = null)
        {
            this._logger = logger;

            _pin = data.Pin();
            _logger?.CodeWriterCreated((ulong)_pin.Pointer, data.Length);

            this.data = (byte*)_pin.Pointer;

            length = data.Length;
        }

        ~RawMemoryCodeWriter() => _pin.Dispose();

        public override void WriteByte(byte b)
        {
            _logger?.CodeWriterWriteByte(b, currentPosition, length, (ulong)data);

            // Bytes at or past length are dropped without error, and Written then stays at length.
            if (currentPosition >= length)
            {
                return;
            }

            data[currentPosition++] = b;
        }

        /// <summary>
        /// Counts the accepted bytes, since the position here only moves forward from zero.
        /// </summary>
        public int Written => currentPosition;
    }
}
