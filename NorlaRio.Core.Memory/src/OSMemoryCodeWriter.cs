/*
 * Lets an Iced encoder write machine code straight into a memory range. Each constructor records
 * the start pointer and length, pinning managed memory first, then opens the range as
 * ExecuteReadWrite through a MemoryProtectionScope. WriteByte stores each byte at the current
 * position, which SetPosition can move. Dispose must follow the writes: it ends the protection
 * scope and then releases the pin, so both stay held for the writer's whole life.
 */
using System;
using System.Buffers;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Core.Logging;

namespace NorlaRio.Core.Memory
{
    public sealed unsafe class OSMemoryCodeWriter : CodeWriter, IDisposable
    {
        public byte* data;
        public int length;

        private int currentPosition;
        private readonly ILogger? _logger;
        private MemoryProtectionScope? _protectionScope;
        /// <summary>
        /// Stays default when the writer is built from a raw pointer; only the ReadOnlyMemory
        /// constructor fills it.
        /// </summary>
        private MemoryHandle _pin;
        private bool _disposed;

        public OSMemoryCodeWriter(byte* data, int length, ILogger? logger = null)
        {
            this._logger = logger;

            this.data = data;

            this.length = length;

            _logger?.CodeWriterCreated((ulong)data, length);

            AcquireWritePermissions();
        }

        private void AcquireWritePermissions()
        {
            // If this fails, the constructor throws, as a later write would fault on the page.
            if (!MemoryProtectionScope.TryAcquire((IntPtr)data, length, MemoryProtection.ExecuteReadWrite, out _protectionScope))
            {
                _logger?.LogDebug("Error while setting write permissions!");
                // Releases the pin taken by the managed constructor before throwing, since the
                // caller never gets a writer it could dispose.
                _pin.Dispose();
                throw new InvalidOperationException($"Could not open 0x{(ulong)data:X16} for writing.");
            }
        }

        /// <summary>Managed memory stays pinned until Dispose, so the GC cannot move it under the writer.</summary>
        public OSMemoryCodeWriter(ReadOnlyMemory<byte> data, ILogger? logger = null)
        {
            this._logger = logger;

            _pin = data.Pin();
            _logger?.CodeWriterCreated((ulong)_pin.Pointer, data.Length);

            this.data = (byte*)_pin.Pointer;

            length = data.Length;

            AcquireWritePermissions();
        }

        public override void WriteByte(byte b)
        {
            _logger?.CodeWriterWriteByte(b, currentPosition, length, (ulong)data);

            // A position at or past length drops the byte without error, so an encoding longer
            // than the buffer is cut short.
            if (currentPosition >= length)
            {
                return;
            }

            data[currentPosition++] = b;
        }

        public void SetPosition(int position)
        {
            currentPosition = position;
        }

        public void Dispose()
        {
            if(_disposed)
            {
                return;
            }

            try
            {
                _protectionScope?.Dispose();
            }
            catch(InvalidOperationException ex)
            {
                _logger?.LogError(ex, "Error while restoring write permissions!");
            }
            // Still reached when the scope throws InvalidOperationException, because that
            // exception is logged rather than rethrown.
            _pin.Dispose();

            _disposed = true;
        }

        /// <summary>
        /// Equals the current position, so after SetPosition it reports that position, not a count
        /// of bytes written.
        /// </summary>
        public int Written => currentPosition;
    }
}
