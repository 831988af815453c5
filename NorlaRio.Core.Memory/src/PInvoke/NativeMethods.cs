/*
 * Declares the Windows kernel32 and POSIX libc calls that allocate, protect, query and free pages.
 * The Windows calls return their raw results and record the last error. The POSIX wrappers turn C
 * return codes into a bool or a zero pointer, so callers can test both platforms the same way.
 */
using System;
using System.Runtime.InteropServices;

namespace NorlaRio.Core.PInvoke;

/// <summary>
/// Native types shared by the Windows memory calls.
/// </summary>
internal static class NativeMethods
{
    /// <summary>Raw PAGE_* protection constants.</summary>
    internal enum Win32MemoryPermissions : uint
    {
        /// <summary>
        /// Unlike the portable enum, where NoAccess is 0, each native value here is its own bit,
        /// and a page takes exactly one of them.
        /// </summary>
        NoAccess = 0x01,
        ReadOnly = 0x02,
        ReadWrite = 0x04,
        WriteCopy = 0x08,
        Execute = 0x10,
        ExecuteRead = 0x20,
        ExecuteReadWrite = 0x40,
        ExecuteWriteCopy = 0x80,
    }

    /// <summary>
    /// VirtualQuery fills this struct by offset, so the field order and widths must match the
    /// native layout, including the ushort and the padding after it before RegionSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Win32MEMORY_BASIC_INFORMATION
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public IntPtr RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }
}

internal static class WindowsMemoryMethods
{
    internal const uint MemCommitReserve = 0x3000; // MEM_COMMIT | MEM_RESERVE
    /// <summary>
    /// A release frees the whole reservation at once, and the size passed with it must be zero.
    /// </summary>
    internal const uint MemRelease = 0x8000;

    /// <summary>
    /// VirtualQuery returns the number of bytes it wrote, and zero on failure.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern UIntPtr VirtualQuery(IntPtr address, out NativeMethods.Win32MEMORY_BASIC_INFORMATION buffer, UIntPtr length);

    [DllImport("kernel32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool VirtualProtect(IntPtr address, UIntPtr size, NativeMethods.Win32MemoryPermissions newProtect,
                                               out NativeMethods.Win32MemoryPermissions oldProtect);

    [DllImport("kernel32", SetLastError = true)]
    internal static extern IntPtr VirtualAlloc(IntPtr address, UIntPtr size, uint allocationType, NativeMethods.Win32MemoryPermissions protect);

    [DllImport("kernel32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool VirtualFree(IntPtr address, UIntPtr size, uint freeType);
}

internal static class PosixNativeMethods
{
    internal const int ProtReadWriteExecute = 7; // PROT_READ | PROT_WRITE | PROT_EXEC
    private const int MapPrivateAnonymous = 0x22; // MAP_PRIVATE | MAP_ANONYMOUS
    /// <summary>
    /// mmap signals failure with (void*)-1, not with a null pointer.
    /// </summary>
    private static readonly IntPtr MapFailed = new(-1);

    [DllImport("libc", EntryPoint = "mprotect", SetLastError = true)]
    private static extern int mprotect(IntPtr address, UIntPtr length, int protection);

    [DllImport("libc", EntryPoint = "mmap", SetLastError = true)]
    private static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

    [DllImport("libc", EntryPoint = "munmap", SetLastError = true)]
    private static extern int munmap(IntPtr address, UIntPtr length);

    /// <summary>mprotect; true on success.</summary>
    internal static bool Protect(IntPtr address, UIntPtr length, int protection) =>
        mprotect(address, length, protection) == 0;

    /// <summary>Maps anonymous private memory; IntPtr.Zero on failure.</summary>
    internal static IntPtr Map(UIntPtr length, int protection)
    {
        // A null address lets the kernel choose where to map, and an anonymous mapping takes fd -1
        // and offset 0.
        IntPtr address = mmap(IntPtr.Zero, length, protection, MapPrivateAnonymous, -1, IntPtr.Zero);
        return address == MapFailed ? IntPtr.Zero : address;
    }

    /// <summary>
    /// munmap returns 0 on success and -1 on failure.
    /// </summary>
    internal static bool Unmap(IntPtr address, UIntPtr length) => munmap(address, length) == 0;
}
