using System;
using System.IO;
using System.Runtime.InteropServices;
using Iced.Intel;
using NorlaRio.Core.Memory;

namespace NorlaRio.Tests.X64;

/// <summary>
/// Code assembled with Iced into a block of the core pool, with a scan region over exactly its bytes,
/// so every address the tests see is real.
/// </summary>
internal sealed class CodeImage : IDisposable
{
    private readonly AssemblerResult _result;

    public CodeImage(Assembler asm)
    {
        Address = (ulong)MmapMemoryManager.Instance.Allocate(4096);
        var code = new MemoryStream();
        _result = asm.Assemble(new StreamCodeWriter(code), Address, BlockEncoderOptions.ReturnNewInstructionOffsets);
        Marshal.Copy(code.GetBuffer(), 0, (nint)Address, (int)code.Length);
        Region = ScanRegion.FromPointer((nint)Address, (int)code.Length);
    }

    public ulong Address { get; }

    public ScanRegion Region { get; }

    public ulong this[Label label] => _result.GetLabelRIP(label);

    public T Function<T>(Label label) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>((nint)this[label]);

    public void Dispose() => MmapMemoryManager.Instance.Free((nint)Address);
}

internal static class AssemblerMarks
{
    /// <summary>Binds a new label to the next instruction the assembler emits.</summary>
    public static Label Mark(this Assembler asm)
    {
        Label label = asm.CreateLabel();
        asm.Label(ref label);
        return label;
    }
}
