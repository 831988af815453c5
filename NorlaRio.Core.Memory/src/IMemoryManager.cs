using System;

namespace NorlaRio.Core.Memory
{
    /// <summary>
    /// Hands out blocks of executable native memory.
    /// </summary>
    public interface IMemoryManager : IDisposable
    {
        /// <summary>Returns a 16-byte aligned block of at least <paramref name="size"/> bytes.</summary>
        nint Allocate(ulong size);

        /// <summary>Returns a block from <see cref="Allocate"/> to the manager.</summary>
        void Free(nint address);
    }
}
