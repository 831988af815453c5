using System;
using System.Runtime.InteropServices;

namespace NorlaRio.Core.Memory;

/// <summary>
/// Writes bytes into code pages: the range is opened for writing, copied, and its original
/// protection restored.
/// </summary>
public static class CodePatch
{
    public static unsafe void Write(ulong address, ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
            return;

        if (!MemoryProtectionScope.TryAcquire((IntPtr)(long)address, bytes.Length, MemoryProtection.ExecuteReadWrite, out var scope))
            throw new InvalidOperationException(
                $"Could not open 0x{address:X16} for writing. Error: {Marshal.GetLastPInvokeError()}.");

        using (scope)
        {
            bytes.CopyTo(new Span<byte>((void*)address, bytes.Length));
        }
    }
}
