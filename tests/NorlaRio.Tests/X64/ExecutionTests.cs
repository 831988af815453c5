/*
 * Builds x64 code with the Iced assembler into an ExecutableFunction, turns it into a typed
 * delegate with GetDelegate and runs it, with arguments in rdi, rsi, rdx, rcx, r8 and r9 and the
 * result in rax. The tests also cover the layout callback that sets ReservedSize, the checks
 * Create makes, and the Preserve, PreserveVolatile and SafeCall helpers.
 */
using System;
using System.Runtime.InteropServices;
using Iced.Intel;
using NorlaRio.Core.Memory;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Extensions;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.X64;

public class ExecutionTests
{
    private delegate long Long2(long a, long b);
    private delegate long Long6(long a, long b, long c, long d, long e, long f);
    private delegate int IntToInt(int value);

    [Fact]
    public void Create_BuildsCodeThatComputesFromItsArguments()
    {
        // rax = rdi - rsi, so the call with 3 and 10 returns -7.
        using var subtract = ExecutableFunction.Create(a => { a.mov(rax, rdi); a.sub(rax, rsi); a.ret(); });
        Assert.Equal(-7, subtract.GetDelegate<Long2>()(3, 10));

        // Starts at 1, so the later check for zero proves the build step really wrote
        // layout.Address.
        ulong addressSeenByBuild = 1;
        using var sum = ExecutableFunction.Create((a, layout) =>
        {
            addressSeenByBuild = layout.Address;
            a.lea(rax, __[rdi + rsi]);
            a.add(rax, rdx);
            a.add(rax, rcx);
            a.add(rax, r8);
            a.add(rax, r9);
            a.ret();
        }, layout => layout.ReservedSize = 64);

        // 1 + 2 + 4 + 8 + 16 + 32 = 63; with one power of two per register, any missed argument
        // would show in the sum.
        Assert.Equal(63, sum.GetDelegate<Long6>()(1, 2, 4, 8, 16, 32));
        // The code is not built as absolute, so the build step sees no address yet.
        Assert.Equal(0UL, addressSeenByBuild);
    }

    [Fact]
    public void Create_RefusesMissingBuildsBadReservationsAndDisposedCode()
    {
        Assert.Throws<ArgumentNullException>(() => ExecutableFunction.Create((Action<Assembler>)null!));
        Assert.Throws<ArgumentNullException>(() => ExecutableFunction.Create((Action<Assembler, ExecutableCodeLayout>)null!));
        Assert.Throws<ArgumentOutOfRangeException>(() => ExecutableFunction.Create((a, _) => a.ret(), l => l.ReservedSize = 0));
        // Twenty one-byte nops plus a one-byte ret make 21 bytes, more than the 16 reserved.
        Assert.Throws<InvalidOperationException>(() => ExecutableFunction.Create((a, _) =>
        {
            for (int i = 0; i < 20; i++)
                a.nop();
            a.ret();
        }, l => l.ReservedSize = 16));

        var function = ExecutableFunction.Create(a => a.ret());
        function.Dispose();
        // A second Dispose is allowed; only use after disposal throws.
        function.Dispose();
        Assert.Throws<ObjectDisposedException>(() => function.GetDelegate<Long2>());
    }

    [Fact]
    public void PreserveAndSafeCall_KeepRegistersAndFlagsAcrossCalls()
    {
        IntToInt doubler = value => value * 2;
        using var clobber = ExecutableFunction.Create(a =>
        {
            foreach (AssemblerRegister64 register in new[] { rax, rcx, rdx, r8, r9, r10, r11 })
                a.mov(register, -1L);
            a.xor(edx, edx); // clears the carry flag
            a.ret();
        });

        using var function = ExecutableFunction.Create(a =>
        {
            using (a.Preserve(Register.RBX))
            {
                a.mov(ebx, edi);
                // The inner Preserve brings ebx back to the argument 7 after it is overwritten
                // with 1000.
                using (a.Preserve(Register.RBX))
                    a.mov(ebx, 1000);
                // rdi still holds the argument; five arguments take the padded 48-byte frame.
                a.SafeCall(Marshal.GetFunctionPointerForDelegate(doubler), 5);
                // eax holds the doubled argument, so ebx = 7 + 14 = 21.
                a.add(ebx, eax);
                a.mov(ecx, 5);
                a.stc();
                // clobber sets rcx to -1 and clears the carry flag; adc only yields ecx = 6 if
                // PreserveVolatile restores both ecx = 5 and the carry set by stc.
                using (a.PreserveVolatile())
                    a.SafeCall(clobber.Address);
                a.adc(ecx, 0);
                // eax = 21 + 6 = 27, which is 3 * 7 + 6.
                a.lea(eax, __[rbx + rcx]);
            }
            a.ret();
        });

        Assert.Equal(3 * 7 + 6, function.GetDelegate<IntToInt>()(7));
        // A function pointer made from a delegate does not keep it alive, so the delegate is
        // rooted until the generated code has run.
        GC.KeepAlive(doubler);
    }
}
