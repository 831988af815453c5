using System;
using System.Runtime.InteropServices;
using NorlaRio.Core.Memory;
using NorlaRio.X64.Hooks;
using static NorlaRio.X64.Hooks.X64JmpTargetPatch;

namespace NorlaRio.Tests.Hooks;

public class X64JmpTargetPatchTests
{
    private const int A = 0x40, B = 0x50, C = 0x180;

    /// <summary>
    /// A block of the pool: the jump at 0 (to A), then mov eax, 1 / 2 / 3; ret at A, B and C. B is in
    /// short reach of the jump, C is not.
    /// </summary>
    private static nint JumpBlock()
    {
        nint block = MmapMemoryManager.Instance.Allocate(0x200);
        foreach (var (offset, value) in new[] { (A, 1), (B, 2), (C, 3) })
            Marshal.Copy(new byte[] { 0xB8, (byte)value, 0, 0, 0, 0xC3 }, 0, block + offset, 6);
        return block;
    }

    private static byte[] Jump(JmpEncoding encoding, nint block) => encoding switch
    {
        JmpEncoding.NearRelative => new byte[] { 0xE9, A - 5, 0, 0, 0 },
        JmpEncoding.ShortRelative => new byte[] { 0xEB, A - 2, 0xCC, 0xCC, 0xCC },
        _ => [0xFF, 0x25, 0, 0, 0, 0, .. BitConverter.GetBytes((ulong)block + A)],
    };

    private static int Call(ulong address) => Marshal.GetDelegateForFunctionPointer<Fn0>((nint)address)();

    [Theory]
    [InlineData(JmpEncoding.NearRelative)]
    [InlineData(JmpEncoding.ShortRelative)]
    [InlineData(JmpEncoding.IndirectAbsolute)]
    public void Apply_RetargetsTheJumpAndTheTrampolineStillReachesTheOldTarget(JmpEncoding encoding)
    {
        nint block = JumpBlock();
        try
        {
            ulong address = (ulong)block;
            var jump = Jump(encoding, block);
            Marshal.Copy(jump, 0, block, jump.Length);
            var original = HookTestCode.Read(address, 14);
            var patch = new X64JmpTargetPatch(address);
            Assert.Equal(encoding, patch.Encoding);

            // C is out of short reach: a short jump is promoted over its INT3 padding.
            patch.Apply(address + C);
            Assert.Equal(3, Call(address));
            Assert.Equal(1, Call(patch.TrampolineAddress));
            patch.Apply(address + B);
            Assert.Equal(2, Call(address));
            patch.Apply(address + C);
            Assert.Equal(3, Call(address));
            patch.Undo();
            Assert.Equal(1, Call(address));
            Assert.Equal(original, HookTestCode.Read(address, 14));

            patch.Apply(address + B);
            patch.Dispose();
            Assert.Equal(original, HookTestCode.Read(address, 14));
        }
        finally
        {
            MmapMemoryManager.Instance.Free(block);
        }
    }

    [Fact]
    public void Apply_RefusesAJumpThatCannotBeWritten()
    {
        // A short jump followed by code (mov rax, rdi), not padding.
        nint block = JumpBlock();
        try
        {
            ulong address = (ulong)block;
            Marshal.Copy(new byte[] { 0xEB, A - 2, 0x48, 0x89, 0xF8 }, 0, block, 5);
            Assert.Throws<InvalidOperationException>(() => new X64JmpTargetPatch(address).Apply(address + C));
            Assert.Equal(1, Call(address));

            // A near jump whose new target lies beyond rel32 reach.
            Marshal.Copy(Jump(JmpEncoding.NearRelative, block), 0, block, 5);
            Assert.Throws<InvalidOperationException>(() => new X64JmpTargetPatch(address).Apply(address + 0x1_0000_0000));
            Assert.Equal(1, Call(address));
        }
        finally
        {
            MmapMemoryManager.Instance.Free(block);
        }
    }
}
