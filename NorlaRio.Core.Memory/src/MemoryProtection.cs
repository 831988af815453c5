using System;

namespace NorlaRio.Core.Memory;

/// <summary>
/// Portable page protection. The base values are single bits or fixed combinations; the modifiers
/// sit above them.
/// </summary>
[Flags]
public enum MemoryProtection
{
    NoAccess = 0,
    Read = 1 << 0,
    Write = 1 << 1,
    Execute = 1 << 2,
    WriteCopy = 1 << 3,
    ReadWrite = Read | Write,
    ExecuteRead = Execute | Read,
    ExecuteReadWrite = Execute | Read | Write,
    ExecuteWriteCopy = Execute | WriteCopy,
    Guard = 1 << 8,
    NoCache = 1 << 9,
    WriteCombine = 1 << 10,
    ControlFlowGuard = 1 << 11,
}

/// <summary>A page range with its protection in the host's native encoding.</summary>
internal struct MemoryProtectionRegion
{
    public ulong Address;
    public ulong Length;
    public uint NativeProtection;
}

public static class NativeMemoryManager
{
    /// <summary>Protection assumed for code pages where the OS offers no mapping table.</summary>
    public static MemoryProtection AssumedProtection => MemoryProtection.ExecuteRead;
}
