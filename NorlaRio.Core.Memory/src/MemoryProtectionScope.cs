/*
 * Rounds a memory range out to whole pages, records the native protection of each run of pages,
 * and switches every run to one temporary protection. TryAcquire captures the runs first, through
 * VirtualQuery on Windows and through the process mappings or an assumed protection elsewhere. It
 * then changes the runs one by one and rolls back the runs already changed if one fails. The
 * resulting scope owns the captured array, and Dispose restores it in reverse order once.
 */
using NorlaRio.Core.Platform;
using NorlaRio.Core.PInvoke;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NorlaRio.Core.Memory;

/// <summary>
/// Temporarily widens the protection of a memory range and restores every original page state.
/// </summary>
internal sealed class MemoryProtectionScope : IDisposable
{
    /// <summary>
    /// The captured runs in ascending address order, each with the native value it had before the
    /// change, so restoring does not depend on the temporary protection.
    /// </summary>
    private readonly MemoryProtectionRegion[] _regions;
    private bool _disposed;

    private MemoryProtectionScope(MemoryProtectionRegion[] regions)
    {
        _regions = regions;
    }

    internal static bool TryAcquire(IntPtr address, int length, MemoryProtection temporaryProtection,
                                    out MemoryProtectionScope? scope)
    {
        scope = null;
        var original = CaptureRegions(address, length);
        // One native value is used for every run; on Windows the ControlFlowGuard bit is added,
        // and ApplyTemporary drops it again if the host refuses it.
        uint requested = PlatformInfo.IsWindows
            ? MemoryProtectionConverter.ToWin32(temporaryProtection | MemoryProtection.ControlFlowGuard)
            : (uint)MemoryProtectionConverter.ToPosix(temporaryProtection);

        for (int i = 0; i < original.Length; i++)
        {
            if (!ApplyTemporary(in original[i], requested))
            {
                // Restore with count i undoes only runs 0 to i-1, because run i never changed; a
                // failed rollback throws because the range would be left with mixed protections.
                if (!Restore(original, i))
                    throw new InvalidOperationException(
                        $"Could not roll back a partial memory-protection change at 0x{(ulong)(long)address:X16}.");
                return false;
            }
        }

        scope = new MemoryProtectionScope(original);
        return true;
    }

    internal static MemoryProtectionRegion[] CaptureWindowsRegions(ulong address, int length)
    {
        GetPageRange(address, length, out ulong pageStart, out ulong pageEnd);
        var regions = new List<MemoryProtectionRegion>();
        ulong cursor = pageStart;
        uint queryLength = (uint)Marshal.SizeOf<NativeMethods.Win32MEMORY_BASIC_INFORMATION>();

        // Each VirtualQuery answer describes a region starting at BaseAddress, and the run is cut
        // at that region's end or at pageEnd. Example with 4096-byte pages: address 0x1FF0 and
        // length 0x20 give 0x1000..0x3000, and a region ending at 0x2000 yields two runs of 0x1000
        // each.
        while (cursor < pageEnd)
        {
            if (WindowsMemoryMethods.VirtualQuery((IntPtr)(long)cursor, out var info, (UIntPtr)queryLength) == UIntPtr.Zero)
                throw new InvalidOperationException(
                    $"VirtualQuery failed for 0x{cursor:X16}. Win32 error: {Marshal.GetLastWin32Error()}.");

            ulong regionStart = (ulong)info.BaseAddress.ToInt64();
            ulong regionSize = (ulong)info.RegionSize.ToInt64();
            ulong regionEnd = checked(regionStart + regionSize);
            // Uncommitted memory, an empty region or a region that does not move the cursor
            // forward throws instead of looping or recording an unusable protection.
            if (regionSize == 0 || regionEnd <= cursor || info.State != 0x1000u) // MEM_COMMIT
                throw new InvalidOperationException(
                    $"VirtualQuery returned an invalid region for 0x{cursor:X16}.");

            ulong copyEnd = Math.Min(pageEnd, regionEnd);
            regions.Add(new MemoryProtectionRegion
            {
                Address = cursor,
                Length = copyEnd - cursor,
                NativeProtection = info.Protect,
            });
            cursor = copyEnd;
        }

        return regions.ToArray();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Restore keeps going past failures, so as many runs as possible return to their original
        // state.
        bool restored = Restore(_regions, _regions.Length);
        // Set before throwing, so any later Dispose call returns at once.
        _disposed = true;
        if (!restored)
            throw new InvalidOperationException("Could not restore one or more original memory-protection regions.");
    }

    internal static MemoryProtectionRegion[] CaptureRegions(IntPtr address, int length)
    {
        if (address == IntPtr.Zero)
            throw new ArgumentNullException(nameof(address));

        ulong start = (ulong)(long)address;
        if (PlatformInfo.IsWindows)
            return CaptureWindowsRegions(start, length);

        GetPageRange(start, length, out ulong pageStart, out ulong pageEnd);

        // Prefer the real mapping layout over an assumption.
        if (ProcMaps.IsAvailable)
        {
            var regions = new List<MemoryProtectionRegion>();
            var mappings = ProcMaps.Read();
            ulong cursor = pageStart;

            // The loop treats the mappings as sorted by start: mappings ending at or before the
            // cursor are skipped, and a later start means a gap.
            foreach (var mapping in mappings)
            {
                if (mapping.End <= cursor)
                    continue;
                if (mapping.Start > cursor)
                    break; // A hole means the complete range cannot be protected.

                ulong copyEnd = Math.Min(pageEnd, mapping.End);
                regions.Add(new MemoryProtectionRegion
                {
                    Address = cursor,
                    Length = copyEnd - cursor,
                    NativeProtection = (uint)MemoryProtectionConverter.ToPosix(mapping.Protection),
                });
                cursor = copyEnd;
                if (cursor == pageEnd)
                    return regions.ToArray();
            }

            throw new InvalidOperationException(
                $"The complete protection range 0x{pageStart:X16}-0x{pageEnd:X16} is not mapped.");
        }

        // Without mapping data the whole page range is assumed to carry one protection, and
        // restoring reapplies that assumed value.
        return new[]
        {
            new MemoryProtectionRegion
            {
                Address = pageStart,
                Length = pageEnd - pageStart,
                NativeProtection = (uint)MemoryProtectionConverter.ToPosix(NativeMemoryManager.AssumedProtection),
            },
        };
    }

    private static bool Apply(in MemoryProtectionRegion region, uint nativeProtection)
    {
        if (PlatformInfo.IsWindows)
        {
            return WindowsMemoryMethods.VirtualProtect((IntPtr)(long)region.Address, (UIntPtr)region.Length,
                (NativeMethods.Win32MemoryPermissions)nativeProtection, out _);
        }

        return PosixNativeMethods.Protect((IntPtr)(long)region.Address, (UIntPtr)region.Length, (int)nativeProtection);
    }

    private static bool ApplyTemporary(in MemoryProtectionRegion region, uint nativeProtection)
    {
        if (Apply(in region, nativeProtection))
            return true;

        // Retry without PAGE_TARGETS_NO_UPDATE when the host rejects it.
        return PlatformInfo.IsWindows &&
               (nativeProtection & 0x40000000u) != 0 &&
               Apply(in region, nativeProtection & ~0x40000000u);
    }

    private static bool ApplyRestore(in MemoryProtectionRegion region)
    {
        if (!PlatformInfo.IsWindows)
            return Apply(in region, region.NativeProtection);

        // The 0xF0 bits are the executable base values, so an executable page is restored with the
        // ControlFlowGuard bit added, falling back to the plain recorded value when that is
        // refused.
        uint requested = (region.NativeProtection & 0xF0u) != 0
            ? region.NativeProtection | 0x40000000u
            : region.NativeProtection;
        return Apply(in region, requested) || requested != region.NativeProtection &&
               Apply(in region, region.NativeProtection);
    }

    private static bool Restore(MemoryProtectionRegion[] regions, int count)
    {
        bool success = true;
        // Reverse order undoes changes last-first, and every run is tried even after a failure.
        for (int i = count - 1; i >= 0; i--)
        {
            if (!ApplyRestore(in regions[i]))
                success = false;
        }

        return success;
    }

    private static void GetPageRange(ulong address, int length, out ulong pageStart, out ulong pageEnd)
    {
        // Zero and negative lengths are rejected before any rounding.
        if (length <= 0)
            throw new ArgumentOutOfRangeException(nameof(length));

        ulong pageSize = checked((ulong)PlatformInfo.PageSize);
        ulong pageMask = checked(pageSize - 1);
        // Start is rounded down and end rounded up to page boundaries; the mask arithmetic holds
        // for a power-of-two PageSize, and checked math throws OverflowException near the top of
        // the address space. Example with 4096: 0x1234 and length 0x10 give 0x1000..0x2000.
        pageStart = address & ~pageMask;
        ulong end = checked(address + (ulong)length);
        pageEnd = checked(end + pageMask) & ~pageMask;
    }
}
