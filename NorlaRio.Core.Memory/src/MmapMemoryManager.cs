/*
 * Models a pool manager whose blocks sit in a linked list, each with an address, a size and a free
 * flag; a shared instance is created on first access with the default size and no logger.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace NorlaRio.Core.Memory
{
    /// <summary>
    /// Hands out blocks from a fixed-size native memory pool.
    /// </summary>
    public sealed partial class MmapMemoryManager : IMemoryManager, IDisposable
    {
        private const ulong DefaultPoolSize = 4 * 1024 * 1024; // 4 MB
        /// <summary>
        /// Lazy&lt;T&gt; creates its value thread-safely by default, so concurrent first reads of
        /// Instance build a single manager.
        /// </summary>
        private static readonly Lazy<MmapMemoryManager> LazyInstance = new(() => new MmapMemoryManager(DefaultPoolSize, null));

        private sealed class MemoryBlock
        {
            public MemoryBlock(nint address, ulong size)
            {
                Address = address;
                Size = size;
                IsFree = true;
            }

            public nint Address { get; }
            /// <summary>
            /// Size is settable, unlike Address, so a block's length can change after the block is
            /// created.
            /// </summary>
            public ulong Size { get; set; }
            public bool IsFree { get; set; }
        }

        private readonly object _lock;
        private readonly nint _baseAddress;
        private readonly ulong _totalSize;
        private readonly LinkedList<MemoryBlock> _memoryBlocks;
        private readonly ILogger _logger;

        private bool _disposed;

        public static MmapMemoryManager Instance => LazyInstance.Value;

        ~MmapMemoryManager()
        {
            Dispose();
        }
    }
}
