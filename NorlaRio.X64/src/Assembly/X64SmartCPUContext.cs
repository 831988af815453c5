using System.Runtime.InteropServices;

namespace NorlaRio.X64.Assembly;

/// <summary>
/// Exposes register values captured by the generated x64 callback. Offsets match <see cref="ContextAssemblyGenerator"/>.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct X64SmartCPUContext
{
    /// <summary>
    /// Sequential layout of plain ulong fields leaves no padding, so these offsets match
    /// ContextAssemblyGenerator's constants.
    /// </summary>
    public ulong RAX; //   0
    public ulong RBX; //   8
    public ulong RCX; //  16
    public ulong RDX; //  24
    public ulong RSI; //  32
    public ulong RDI; //  40
    public ulong RBP; //  48
    public ulong RSP; //  56
    public ulong R8; //   64
    public ulong R9; //   72
    public ulong R10; //  80
    public ulong R11; //  88
    public ulong R12; //  96
    public ulong R13; // 104
    public ulong R14; // 112
    public ulong R15; // 120
    public ulong Rflags; // 128

    /// <summary>
    /// Resolves <paramref name="offsetBytes"/> from <see cref="RSP"/> as an unmanaged pointer.
    /// </summary>
    public readonly T* GetStackPtr<T>(int offsetBytes) where T : unmanaged
    {
        // The signed add lets a negative offsetBytes address memory below RSP.
        return (T*)((long)RSP + offsetBytes);
    }

    public readonly T* GetFastCallStackArg<T>(int index) where T : unmanaged
    {
        const int StackHomeBytes = 0x20;
        const int RetAddrBytes = 0x08;
        const int RegisterByteWidth = 0x08;
        // Index 5 is the first stack argument, at 0x20 + 0x08 = 0x28 above the captured RSP; index
        // 6 is at 0x30. Indices below 5 land in home space or on the return address.
        int offset = StackHomeBytes + RetAddrBytes + ((index - 5) * RegisterByteWidth);
        return GetStackPtr<T>(offset);
    }
}
