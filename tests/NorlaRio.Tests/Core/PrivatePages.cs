/*
 * Gives a test pages of its own. The constructor maps a pool of count pages and takes all of it in
 * one allocation, and Page and Bytes address into that block. Protect changes one page's
 * protection and asserts that the call succeeded. ProtectionOf reads an address's protection from
 * the single ProcMaps entry containing it, and Dispose unmaps the pool.
 */
using System;
using System.Linq;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Platform;
using NorlaRio.Core.PInvoke;

namespace NorlaRio.Tests.Core;

/// <summary>
/// Pages of a private pool: tests may change their protection without touching the shared
/// MmapMemoryManager.Instance.
/// </summary>
internal sealed class PrivatePages : IDisposable
{
    public PrivatePages(int count = 1)
    {
        Pool = new MmapMemoryManager((ulong)(count * PlatformInfo.PageSize), null);
        Base = Pool.Allocate((ulong)(count * PlatformInfo.PageSize));
    }

    public MmapMemoryManager Pool { get; }

    public nint Base { get; }

    public nint Page(int index) => Base + index * PlatformInfo.PageSize;

    public unsafe byte* Bytes => (byte*)Base;

    public void Protect(int page, MemoryProtection protection) =>
        Assert.True(PosixNativeMethods.Protect(Page(page), (UIntPtr)PlatformInfo.PageSize, MemoryProtectionConverter.ToPosix(protection)));

    public static MemoryProtection ProtectionOf(nint address) =>
        ProcMaps.Read().Single(m => m.Start <= (ulong)address && (ulong)address < m.End).Protection;

    public void Dispose() => Pool.Dispose();
}
