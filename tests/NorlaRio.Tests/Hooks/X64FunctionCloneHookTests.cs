using System;
using System.Runtime.InteropServices;
using Iced.Intel;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Hooks;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.Hooks;

public class X64FunctionCloneHookTests
{
    /// <summary>f(n) = n + (n + ... + 1): a loop; n is kept in the red zone at [rsp-8].</summary>
    private static ExecutableFunction LoopFunction() => ExecutableFunction.Create(asm =>
    {
        var loop = asm.CreateLabel();
        var done = asm.CreateLabel();
        asm.mov(__qword_ptr[rsp - 8], rdi);
        asm.xor(eax, eax);
        asm.test(rdi, rdi);
        asm.jle(done);
        asm.Label(ref loop);
        asm.add(rax, rdi);
        asm.dec(rdi);
        asm.jne(loop);
        asm.Label(ref done);
        asm.add(rax, __qword_ptr[rsp - 8]);
        asm.ret();
    });

    private static FunctionClonePatch Patch(Mnemonic site, FunctionClonePatchSite generator, bool preserveFlags = true) => new()
    {
        // The loop's add rax, rdi, not the add from the red zone after it.
        Predicate = instruction => instruction.Mnemonic == site && instruction.Op1Kind != OpKind.Memory,
        Generator = generator,
        PreserveFlags = preserveFlags,
    };

    /// <summary>
    /// Rows: add rax, 100 before the loop's add (the jne back lands on the patch: +100 per pass);
    /// add rax, 1 instead of it (suppressOriginal: counts the passes); xor ecx, ecx before the jne,
    /// with the flags and the red zone kept, and without the flags kept (the loop leaves after one
    /// pass).
    /// </summary>
    [Theory]
    [InlineData(Mnemonic.Add, 100, false, true, 309)]
    [InlineData(Mnemonic.Add, 1, true, true, 6)]
    [InlineData(Mnemonic.Jne, 0, false, true, 9)]
    [InlineData(Mnemonic.Jne, 0, false, false, 6)]
    public void Compile_PatchedCloneChangesTheResultUntilDisabled(Mnemonic site, int addend, bool suppress, bool preserveFlags, long expected)
    {
        using var function = LoopFunction();
        var f = function.GetDelegate<Fn1>();
        var patch = Patch(site, (Assembler asm, Instruction original, ref bool suppressOriginal) =>
        {
            if (addend == 0)
                asm.xor(ecx, ecx);
            else
                asm.add(rax, addend);
            suppressOriginal = suppress;
        }, preserveFlags);
        using var hook = new X64FunctionCloneHook((ulong)function.Address, new[] { patch }, NullLogger.Instance, null, "clone");
        hook.Compile();

        hook.Enable();
        Assert.Equal(expected, f(3));
        hook.Disable();
        Assert.Equal(9, f(3));
    }

    [Fact]
    public void Enable_EntersAFunctionShorterThan14BytesThroughE9()
    {
        using var function = ExecutableFunction.Create(asm =>
        {
            asm.mov(rax, rdi);
            asm.inc(rax);
            asm.ret();
        });
        var f = function.GetDelegate<Fn1>();
        var patch = Patch(Mnemonic.Inc, (Assembler asm, Instruction original, ref bool suppressOriginal) => asm.add(rax, 10));
        using var hook = new X64FunctionCloneHook((ulong)function.Address, new[] { patch }, NullLogger.Instance, null, "short");
        Assert.Throws<InvalidOperationException>(hook.Enable);
        hook.Compile();

        hook.Enable();
        Assert.Equal(0xE9, Marshal.ReadByte(function.Address));
        Assert.Equal(12, f(1));
        hook.Dispose();
        Assert.Equal(2, f(1));
    }
}
