using System;
using System.Runtime.InteropServices;
using Iced.Intel;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Extensions;
using NorlaRio.X64.Hooks;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.Hooks;

public class X64InlineHookTests
{
    /// <summary>
    /// f(a, b) = a == b ? -1 : the value <paramref name="body"/> leaves in rax: cmp, a short je, then
    /// the body, which may read the RIP-relative slot holding 0x70.
    /// </summary>
    private static void CompareCode(Assembler asm, Action<Assembler, Label> body)
    {
        var equal = asm.CreateLabel();
        var data = asm.CreateLabel();
        asm.cmp(rdi, rsi);
        asm.je(equal);
        body(asm, data);
        asm.ret();
        asm.Label(ref equal);
        asm.mov(rax, -1);
        asm.ret();
        asm.Label(ref data);
        asm.dq(0x70);
    }

    /// <summary>f(a, b) = a == b ? -1 : a + 0x70, from a RIP-relative add; cmp to mov is 15 bytes.</summary>
    private static ExecutableFunction CompareFunction() => ExecutableFunction.Create(asm => CompareCode(asm, (asm, data) =>
    {
        asm.add(rdi, __qword_ptr[data]);
        asm.mov(rax, rdi);
    }));

    /// <summary>A generator that sets the second argument to 7, then runs the overwritten instructions.</summary>
    private static void SetSecondArgument(Assembler asm, ReadOnlySpan<Instruction> instructions, ulong returnAddress)
    {
        asm.mov(rsi, 7);
        asm.AddInstructions(instructions);
    }

    [Theory]
    [InlineData(5, 0xE9)]
    [InlineData(14, 0xFF)]
    public void Hook_ChangesTheResultUntilDisabledOrDisposed(int hookSize, byte jumpOpcode)
    {
        using var function = CompareFunction();
        var f = function.GetDelegate<Fn2>();
        var address = (ulong)function.Address;
        var original = HookTestCode.Read(address, 15);
        Assert.Equal(0x74, original[3]); // the je is short

        var hook = new X64InlineHook(address, hookSize, NullLogger.Instance, "inline");
        hook.Generate(SetSecondArgument);
        hook.Enable();
        Assert.Equal(jumpOpcode, Marshal.ReadByte(function.Address));
        Assert.Equal(-1, f(7, 0)); // the copied je reaches its original target
        Assert.Equal(0x71, f(1, 0)); // the stub jumps back; at 14 bytes the copied add still reads 0x70

        hook.Disable();
        Assert.Equal(0x77, f(7, 0));
        Assert.Equal(original, HookTestCode.Read(address, 15));
        hook.Enable();
        Assert.Equal(-1, f(7, 0));
        hook.Dispose();
        Assert.Equal(0x77, f(7, 0));
        Assert.Equal(original, HookTestCode.Read(address, 15));
    }

    /// <summary>
    /// Maps a page at <paramref name="hint"/>, 1 TB away from the pool, holding f(a, b) = a == b ? -1
    /// : 3 * 0x70 + a: after the je, lea and mov loads of the slot (the 14 bytes hooked end after
    /// them), then at <see cref="FarAddOffset"/> an add from the slot.
    /// </summary>
    private static ulong FarFunction(ulong hint)
    {
        ulong page = HookTestCode.MapFar(hint);
        HookTestCode.Emit(page, asm => CompareCode(asm, (asm, data) =>
        {
            asm.lea(rax, __[data]);
            asm.mov(rcx, __qword_ptr[data]);
            asm.add(rdi, __qword_ptr[data]);
            asm.mov(rax, __qword_ptr[rax]);
            asm.add(rax, rcx);
            asm.add(rax, rdi);
        }));
        return page;
    }

    private const int FarAddOffset = 19;

    [Fact]
    public void CopiedInstructions_ReachTheirTargetsFromAStubOutOfRel32Reach()
    {
        ulong page = FarFunction(0x100_0000_0000);
        try
        {
            var f = Marshal.GetDelegateForFunctionPointer<Fn2>((nint)page);
            using var hook = new X64InlineHook(page, 14, NullLogger.Instance, "far");
            hook.Generate(SetSecondArgument);
            hook.Enable();
            Assert.Equal(-1, f(7, 0));
            Assert.Equal(0x151, f(1, 0));
        }
        finally
        {
            HookTestCode.Unmap(page);
        }
    }

    [Fact]
    public void GenerateAndEnable_RefuseWhatCannotReach()
    {
        ulong page = FarFunction(0x101_0000_0000);
        try
        {
            ulong site = page + FarAddOffset;
            var original = HookTestCode.Read(site, 7);

            // A RIP-relative operand other than a lea/mov load cannot be carried 1 TB away.
            var copying = new X64InlineHook(site, 5, NullLogger.Instance, "copying");
            Assert.Throws<InvalidOperationException>(() => copying.Generate(SetSecondArgument));

            // Nor can E9 reach the stub, and nothing is written.
            using var near = new X64InlineHook(site, 5, NullLogger.Instance, "near");
            Assert.Throws<InvalidOperationException>(near.Enable);
            near.Generate((asm, _, _) => asm.mov(rdi, 1));
            Assert.Throws<InvalidOperationException>(near.Enable);
            Assert.Equal(original, HookTestCode.Read(site, 7));
        }
        finally
        {
            HookTestCode.Unmap(page);
        }
    }
}
