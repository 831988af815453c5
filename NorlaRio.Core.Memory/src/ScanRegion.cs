using System;
using System.Buffers;

namespace NorlaRio.Core.Memory
{
    /// <summary>
    /// A contiguous block of bytes together with the virtual address it maps to.
    /// Offsets and addresses are related by <see cref="ToAddress(long)"/> and
    /// <see cref="ToOffset(ulong)"/>.
    /// </summary>
    public sealed partial class ScanRegion : IDisposable
    {
        private readonly ReadOnlyMemory<byte> _memory;
        private readonly IDisposable? _owner;

        private ScanRegion(ReadOnlyMemory<byte> memory, ulong baseAddress, IDisposable? owner, string? description)
        {
            _memory = memory;
            _owner = owner;
            BaseAddress = baseAddress;
            Description = description;
        }

        /// <summary>The virtual address the first byte maps to.</summary>
        public ulong BaseAddress { get; }

        /// <summary>Human readable description, e.g. the module name.</summary>
        public string? Description { get; }

        public ReadOnlyMemory<byte> Memory => _memory;

        /// <summary>
        /// Unchecked so the sum wraps instead of throwing. For example, base 0x1000 with offset
        /// -0x10 gives 0xFF0.
        /// </summary>
        public ulong ToAddress(long offset) => unchecked(BaseAddress + (ulong)offset);

        public long ToOffset(ulong address)
        {
            if(address < BaseAddress)
            {
                // Addresses below the base give a negative offset, e.g. base 0x1000 and address
                // 0xFF0 give -0x10. A distance beyond the long range throws OverflowException.
                return checked(-(long)(BaseAddress - address));
            }

            return checked((long)(address - BaseAddress));
        }

        /// <summary>
        /// Wraps an already mapped, readable memory block. The block is NOT copied –
        /// it has to stay mapped for as long as the returned region is used.
        /// </summary>
        public static unsafe ScanRegion FromPointer(IntPtr address, int length, string? description = null)
        {
            if(address == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(address));
            }

            if(length <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // The manager frees nothing, so disposing the region never unmaps or releases the
            // block.
            var manager = new UnmanagedMemoryManager((byte*)address, length);

            // Default description is the address in 16 hex digits plus the length in hex.
            return new ScanRegion(manager.Memory, (ulong)address.ToInt64(), manager, description ?? $"0x{address.ToInt64():X16}+0x{length:X}");
        }

        /// <summary>
        /// Wraps a mapped PE image. The size of the image is read from its own headers.
        /// </summary>
        public static unsafe ScanRegion FromModule(IntPtr moduleHandle, string? description = null)
        {
            if(moduleHandle == IntPtr.Zero)
            {
                throw new ArgumentNullException(nameof(moduleHandle));
            }

            byte* image = (byte*)moduleHandle;

            // The image must begin with the DOS header signature before any header field is
            // trusted.
            if(image[0] != (byte)'M' || image[1] != (byte)'Z')
            {
                throw new BadImageFormatException("Module does not start with an MZ signature.");
            }

            // Offset 0x3C of the DOS header holds the position of the PE header, counted from the
            // image start.
            int peOffset = *(int*)(image + 0x3C);
            byte* peHeader = image + peOffset;

            if(*(uint*)peHeader != 0x00004550)
            {
                throw new BadImageFormatException("Module has no PE signature.");
            }

            // SizeOfImage lives in the optional header, which follows the 4-byte signature and the
            // 20-byte file header.
            int sizeOfImage = *(int*)(peHeader + 24 + 0x38);

            if(sizeOfImage <= 0)
            {
                throw new BadImageFormatException("Module reports a non-positive SizeOfImage.");
            }

            // The region starts at the module handle, so every offset into it equals the RVA of
            // that byte.
            return FromPointer(moduleHandle, sizeOfImage, description ?? $"module@0x{moduleHandle.ToInt64():X16}");
        }

        /// <summary>
        /// Borrows an existing memory block. The memory is referenced, not copied.
        /// </summary>
        public static ScanRegion FromMemory(ReadOnlyMemory<byte> memory, ulong baseAddress, string? description = null)
        {
            // No owner is attached, so Dispose does nothing and the caller keeps the buffer alive.
            return new ScanRegion(memory, baseAddress, null, description ?? "memory");
        }

        /// <summary>Copies the given bytes – useful when the source buffer is volatile.</summary>
        public static ScanRegion Copy(ReadOnlySpan<byte> memory, ulong baseAddress, string? description = null)
        {
            // The region holds its own managed array, so later changes to the source do not show
            // up in it.
            return new ScanRegion(memory.ToArray(), baseAddress, null, description ?? "copy");
        }

        public void Dispose()
        {
            _owner?.Dispose();
        }

        public override string ToString() => $"{Description} (0x{BaseAddress:X16}, {Length} bytes)";

        /// <summary>Adapts an unmanaged pointer to the managed memory world without copying.</summary>
        private sealed unsafe class UnmanagedMemoryManager : MemoryManager<byte>
        {
            private readonly byte* _pointer;
            private readonly int _length;

            public UnmanagedMemoryManager(byte* pointer, int length)
            {
                _pointer = pointer;
                _length = length;
            }

            public override Span<byte> GetSpan() => new Span<byte>(_pointer, _length);

            public override MemoryHandle Pin(int elementIndex = 0)
            {
                // An index equal to the length is allowed and yields the end pointer.
                if((uint)elementIndex > (uint)_length)
                {
                    throw new ArgumentOutOfRangeException(nameof(elementIndex));
                }

                return new MemoryHandle(_pointer + elementIndex);
            }

            /// <summary>
            /// The block is unmanaged and never moved by the GC, so pinning needs no action.
            /// </summary>
            public override void Unpin()
            {
            }

            protected override void Dispose(bool disposing)
            {
            }
        }
    }
}
