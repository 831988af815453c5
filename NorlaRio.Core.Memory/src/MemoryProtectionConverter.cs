namespace NorlaRio.Core.Memory;

/// <summary>
/// Translates portable memory-protection states to the host operating-system protection constants.
/// </summary>
internal static class MemoryProtectionConverter
{
    private const MemoryProtection ModifierMask = MemoryProtection.Guard | MemoryProtection.NoCache |
                                                  MemoryProtection.WriteCombine | MemoryProtection.ControlFlowGuard;

    /// <summary>
    /// Modifier bits are stripped before the base match and OR-ed back afterwards. Any base
    /// combination not listed becomes PAGE_NOACCESS. Example: ReadWrite | Guard gives 0x04 | 0x100
    /// = 0x104.
    /// </summary>
    public static uint ToWin32(MemoryProtection protection)
    {
        var windowsProtection = (protection & ~ModifierMask) switch
        {
            MemoryProtection.NoAccess => 0x01u, // PAGE_NOACCESS
            MemoryProtection.Read => 0x02u, // PAGE_READONLY
            MemoryProtection.ReadWrite => 0x04u, // PAGE_READWRITE
            MemoryProtection.WriteCopy => 0x08u, // PAGE_WRITECOPY
            MemoryProtection.Execute => 0x10u, // PAGE_EXECUTE
            MemoryProtection.ExecuteRead => 0x20u, // PAGE_EXECUTE_READ
            MemoryProtection.ExecuteReadWrite => 0x40u, // PAGE_EXECUTE_READWRITE
            MemoryProtection.ExecuteWriteCopy => 0x80u, // PAGE_EXECUTE_WRITECOPY
            _ => 0x01u,
        };

        if ((protection & MemoryProtection.Guard) != 0)
            windowsProtection |= 0x100u; // PAGE_GUARD
        if ((protection & MemoryProtection.NoCache) != 0)
            windowsProtection |= 0x200u; // PAGE_NOCACHE
        if ((protection & MemoryProtection.WriteCombine) != 0)
            windowsProtection |= 0x400u; // PAGE_WRITECOMBINE
        if ((protection & MemoryProtection.ControlFlowGuard) != 0)
            windowsProtection |= 0x40000000u;
        return windowsProtection;
    }

    public static MemoryProtection FromWin32(uint win32Protect)
    {
        // Only the low byte holds the base protection; modifier bits sit above it. An unknown base
        // value reads back as NoAccess. Example: 0x40000020 becomes ExecuteRead | ControlFlowGuard.
        var protection = (win32Protect & 0xFFu) switch
        {
            0x01u => MemoryProtection.NoAccess,
            0x02u => MemoryProtection.Read,
            0x04u => MemoryProtection.ReadWrite,
            0x08u => MemoryProtection.WriteCopy,
            0x10u => MemoryProtection.Execute,
            0x20u => MemoryProtection.ExecuteRead,
            0x40u => MemoryProtection.ExecuteReadWrite,
            0x80u => MemoryProtection.ExecuteWriteCopy,
            _ => MemoryProtection.NoAccess,
        };

        if ((win32Protect & 0x100u) != 0)
            protection |= MemoryProtection.Guard;
        if ((win32Protect & 0x200u) != 0)
            protection |= MemoryProtection.NoCache;
        if ((win32Protect & 0x400u) != 0)
            protection |= MemoryProtection.WriteCombine;
        if ((win32Protect & 0x40000000u) != 0)
            protection |= MemoryProtection.ControlFlowGuard;
        return protection;
    }

    /// <summary>
    /// Guard, NoCache, WriteCombine and ControlFlowGuard have no POSIX equivalent, so they are not
    /// tested here and are dropped.
    /// </summary>
    public static int ToPosix(MemoryProtection protection)
    {
        if (protection == MemoryProtection.NoAccess)
            return 0;

        var posix = 0;
        if ((protection & MemoryProtection.Read) != 0)
            posix |= 1; // PROT_READ
        // WriteCopy also maps to PROT_WRITE, so FromPosix returns Write rather than WriteCopy and
        // the round trip is lossy.
        if ((protection & (MemoryProtection.Write | MemoryProtection.WriteCopy)) != 0)
            posix |= 2; // PROT_WRITE
        if ((protection & MemoryProtection.Execute) != 0)
            posix |= 4; // PROT_EXEC
        return posix;
    }

    public static MemoryProtection FromPosix(int flags)
    {
        // Flags 0 yield NoAccess; bits other than 1, 2 and 4 are ignored.
        var protection = MemoryProtection.NoAccess;
        if ((flags & 1) != 0)
            protection |= MemoryProtection.Read;
        if ((flags & 2) != 0)
            protection |= MemoryProtection.Write;
        if ((flags & 4) != 0)
            protection |= MemoryProtection.Execute;
        return protection;
    }
}
