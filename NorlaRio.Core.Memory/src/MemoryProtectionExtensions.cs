/*
 * Exposes the conversions as extension methods: the Windows form casts
 * MemoryProtectionConverter.ToWin32 output to the interop enum, while the POSIX form builds the
 * PROT bits itself.
 */
using NorlaRio.Core.PInvoke;

namespace NorlaRio.Core.Memory;

internal static class MemoryProtectionExtensions
{
    internal static NativeMethods.Win32MemoryPermissions ToWindowsProtection(this MemoryProtection protection) =>
        (NativeMethods.Win32MemoryPermissions)MemoryProtectionConverter.ToWin32(protection);

    internal static int ToPosixProtection(this MemoryProtection protection)
    {
        int posixFlags = 0;
        if (protection.HasFlag(MemoryProtection.Read)) posixFlags |= 1;    // PROT_READ
        // Write and WriteCopy both become PROT_WRITE, because mprotect has no copy-on-write bit.
        if (protection.HasFlag(MemoryProtection.Write) || protection.HasFlag(MemoryProtection.WriteCopy)) posixFlags |= 2; // PROT_WRITE
        if (protection.HasFlag(MemoryProtection.Execute)) posixFlags |= 4; // PROT_EXEC
        return posixFlags;
    }
}
