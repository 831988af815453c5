using System;
using System.Runtime.InteropServices;

namespace NorlaRio.Core.Utilities;

public static class NativeExports
{
    /// <summary>Looks up an exported symbol of a loaded module.</summary>
    public static bool TryResolve(IntPtr module, string name, out ulong address)
    {
        bool found = NativeLibrary.TryGetExport(module, name, out var export);
        address = found ? (ulong)(long)export : 0;
        return found;
    }
}
