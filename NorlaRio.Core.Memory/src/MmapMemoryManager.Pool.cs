/*
 * Manages one mapped read-write-execute pool as a linked list of blocks that together cover the
 * pool, kept in address order. Allocate splits the first free block that is large enough, and Free
 * merges a released block with any free neighbours. One lock guards the list and the disposed
 * flag. Dispose unmaps the whole pool at once.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.Core.Platform;
using NorlaRio.Core.PInvoke;
using System;
using System.Collections.Generic;

namespace NorlaRio.Core.Memory
{
    public sealed partial class MmapMemoryManager
    {
        /// <summary>
        /// Must be a power of two, because the rounding below masks off the low bits: a request of
        /// 20 bytes becomes (20 + 15) &amp; ~15 = 32.
        /// </summary>
        private const ulong Alignment = 16;

        /// <summary>
        /// Maps one read-write-execute pool of <paramref name="poolSize"/> bytes, rounded up to
        /// whole pages.
        /// </summary>
        public MmapMemoryManager(ulong poolSize, ILogger? logger)
        {
            // A pool that fails to map must not be finalized: Dispose would unmap what it never got.
            GC.SuppressFinalize(this);
            if (poolSize == 0)
                throw new ArgumentOutOfRangeException(nameof(poolSize));

            // Rounds up to whole pages, which assumes the page size is a power of two: with
            // 4096-byte pages, 5000 bytes becomes (5000 + 4095) & ~4095 = 8192.
            ulong pageMask = (ulong)PlatformInfo.PageSize - 1;
            _totalSize = (poolSize + pageMask) & ~pageMask;
            _logger = logger ?? NullLogger.Instance;
            _lock = new object();

            // Both branches report failure as zero, since Map turns mmap's failure value into
            // IntPtr.Zero, so one check below covers both platforms.
            _baseAddress = PlatformInfo.IsWindows
                ? WindowsMemoryMethods.VirtualAlloc(IntPtr.Zero, (UIntPtr)_totalSize, WindowsMemoryMethods.MemCommitReserve,
                    NativeMethods.Win32MemoryPermissions.ExecuteReadWrite)
                : PosixNativeMethods.Map((UIntPtr)_totalSize, PosixNativeMethods.ProtReadWriteExecute);
            if (_baseAddress == 0)
                throw new OutOfMemoryException($"Could not map a pool of {_totalSize} bytes.");

            // The pool starts as a single free block spanning the whole mapping.
            _memoryBlocks = new LinkedList<MemoryBlock>();
            _memoryBlocks.AddFirst(new MemoryBlock(_baseAddress, _totalSize));
            // Finalization is restored only now that the mapping exists, so there is something for
            // Dispose to release.
            GC.ReRegisterForFinalize(this);
            _logger.LogDebug("Mapped pool at 0x{Address:X16}, {Size} bytes.", (ulong)_baseAddress, _totalSize);
        }

        /// <summary>
        /// First fit: the first free block large enough is split, its front handed out.
        /// </summary>
        public nint Allocate(ulong size)
        {
            if (size == 0)
                throw new ArgumentOutOfRangeException(nameof(size));

            // A size that wraps to a small number when rounded up stays its own size, which no block holds.
            ulong needed = Math.Max(size, (size + Alignment - 1) & ~(Alignment - 1));
            // The disposed check sits inside the lock, so a concurrent Dispose cannot unmap the
            // pool during a search.
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                for (var node = _memoryBlocks.First; node != null; node = node.Next)
                {
                    var block = node.Value;
                    if (!block.IsFree || block.Size < needed)
                        continue;

                    // The remainder becomes a new free block directly after this one, which keeps
                    // the list in address order. A 4096-byte free block asked for 32 bytes becomes
                    // 32 bytes in use, followed by a 4064-byte free block at +32. On an exact fit
                    // no node is added.
                    if (block.Size > needed)
                        _memoryBlocks.AddAfter(node, new MemoryBlock(block.Address + (nint)needed, block.Size - needed));

                    // MemoryBlock is changed through node.Value, so it must be a reference type
                    // and the list sees this change.
                    block.Size = needed;
                    block.IsFree = false;
                    return block.Address;
                }
            }

            throw new OutOfMemoryException($"The pool has no free block of {needed} bytes.");
        }

        /// <summary>
        /// Marks the block free and merges it with free neighbours.
        /// </summary>
        public void Free(nint address)
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Matches only a block's start address, so an address inside a block is not found.
                var node = _memoryBlocks.First;
                while (node != null && node.Value.Address != address)
                    node = node.Next;
                // This also rejects freeing the same block twice.
                if (node == null || node.Value.IsFree)
                    throw new ArgumentException($"0x{(ulong)address:X16} is not an allocated block of this pool.", nameof(address));

                node.Value.IsFree = true;
                // Merges with the next block first and then folds the result into the previous
                // one. Freeing a block that lies between two free blocks therefore leaves one free
                // block, and no two neighbouring blocks are ever both free.
                if (node.Next is { Value.IsFree: true } next)
                {
                    node.Value.Size += next.Value.Size;
                    _memoryBlocks.Remove(next);
                }

                if (node.Previous is { Value.IsFree: true } previous)
                {
                    previous.Value.Size += node.Value.Size;
                    _memoryBlocks.Remove(node);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                _disposed = true;
                // With MEM_RELEASE, VirtualFree needs size zero and the base returned by
                // VirtualAlloc, while munmap needs the full mapped length.
                bool released = PlatformInfo.IsWindows
                    ? WindowsMemoryMethods.VirtualFree(_baseAddress, UIntPtr.Zero, WindowsMemoryMethods.MemRelease)
                    : PosixNativeMethods.Unmap(_baseAddress, (UIntPtr)_totalSize);
                // A failed unmap is only logged; the pool stays marked disposed either way.
                if (!released)
                    _logger.LogWarning("Could not unmap the pool at 0x{Address:X16}.", (ulong)_baseAddress);
            }

            GC.SuppressFinalize(this);
        }
    }
}
