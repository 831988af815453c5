/*
 * Tests an in-place code patch over seven bytes of AddTen. Enabling writes the generated code and
 * pads the rest with NOPs, and disabling or disposing puts the original bytes back. Code longer
 * than the site is refused, and the function keeps its original behaviour.
 */
using System;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Hooks;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.Hooks;

public class X64AssemblyPatchTests
{
    /// <summary>f(a) = a + 10: add rdi, 10; mov rax, rdi (7 bytes); ret.</summary>
    private static ExecutableFunction AddTen() => ExecutableFunction.Create(asm =>
    {
        asm.add(rdi, 10);
        asm.mov(rax, rdi);
        asm.ret();
    });

    [Fact]
    public void Patch_ReplacesTheBytesInPlaceUntilDisabled()
    {
        using var function = AddTen();
        var f = function.GetDelegate<Fn1>();
        var address = (ulong)function.Address;
        var original = HookTestCode.Read(address, 7);

        using var patch = new X64AssemblyPatch(address, 7, NullLogger.Instance, "patch");
        // lea rax, [rdi + 20] takes four bytes, which leaves three 0x90 bytes at offsets 4 to 6
        // and makes f(5) = 25.
        patch.Generate((asm, at) => asm.lea(rax, __[rdi + 20]));
        patch.Enable();
        Assert.Equal(25, f(5));
        Assert.Equal(new byte[] { 0x90, 0x90, 0x90 }, HookTestCode.Read(address + 4, 3));

        patch.Disable();
        Assert.Equal(15, f(5));
        Assert.Equal(original, HookTestCode.Read(address, 7));
        patch.Enable();
        patch.Dispose();
        Assert.Equal(15, f(5));
    }

    [Fact]
    public void Generate_RefusesCodeLongerThanMaxByteCount()
    {
        using var function = AddTen();
        using var patch = new X64AssemblyPatch((ulong)function.Address, 7, NullLogger.Instance, "long");
        // mov rax with a 64-bit immediate takes ten bytes, more than the seven being patched.
        Assert.Throws<InvalidOperationException>(() => patch.Generate((asm, at) => asm.mov(rax, 0x1122334455667788)));
        Assert.Throws<InvalidOperationException>(patch.Enable);
        Assert.Equal(15, function.GetDelegate<Fn1>()(5));
    }
}
