using System.IO;
using System.Runtime.InteropServices;
using Iced.Intel;

namespace NorlaRio.Tests.Hooks;

public delegate int Fn0();
public delegate long Fn1(long a);
public delegate long Fn2(long a, long b);

/// <summary>Small helpers shared by the hook tests.</summary>
internal static class HookTestCode
{
    [DllImport("libc")]
    private static extern nint mmap(nint address, nuint length, int protection, int flags, int fd, nint offset);

    [DllImport("libc")]
    private static extern int munmap(nint address, nuint length);

    /// <summary>
    /// Maps a read-write-execute page exactly at <paramref name="hint"/> (MAP_FIXED_NOREPLACE), a low
    /// address out of rel32 reach of the pool. Each test uses its own hint.
    /// </summary>
    public static ulong MapFar(ulong hint)
    {
        Assert.Equal((nint)hint, mmap((nint)hint, 4096, 7, 0x100022, -1, 0));
        return hint;
    }

    public static void Unmap(ulong page) => munmap((nint)page, 4096);

    /// <summary>Assembles <paramref name="build"/> at <paramref name="address"/> and writes it there.</summary>
    public static void Emit(ulong address, System.Action<Assembler> build)
    {
        var asm = new Assembler(64);
        build(asm);
        var code = new MemoryStream();
        asm.Assemble(new StreamCodeWriter(code), address);
        Marshal.Copy(code.ToArray(), 0, (nint)address, (int)code.Length);
    }

    public static byte[] Read(ulong address, int count)
    {
        var bytes = new byte[count];
        Marshal.Copy((nint)address, bytes, 0, count);
        return bytes;
    }
}
