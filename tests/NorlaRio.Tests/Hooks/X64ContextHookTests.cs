using System;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Hooks;
using NorlaRio.X64.Hooks.Context;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.Tests.Hooks;

public unsafe class X64ContextHookTests
{
    private const int HookOffset = 7;

    /// <summary>
    /// f(a, b) = a == b ? -1 : a + 4 * rbx, where rbx = b. The hook site at <see cref="HookOffset"/>,
    /// after the cmp, covers mov, lea and mov rcx, -1 (14 bytes); the cmove after it needs the flags.
    /// </summary>
    private static ExecutableFunction ContextFunction() => ExecutableFunction.Create(asm =>
    {
        asm.push(rbx);
        asm.mov(rbx, rsi);
        asm.cmp(rdi, rsi);
        asm.mov(rax, rdi);
        asm.lea(rax, __[rax + rbx * 4]);
        asm.mov(rcx, -1);
        asm.cmove(rax, rcx);
        asm.pop(rbx);
        asm.ret();
    });

    [Fact]
    public void HookContext_CallbackReadsTheArgumentsAndSetsARegisterTheFunctionUses()
    {
        using var function = ContextFunction();
        var f = function.GetDelegate<Fn2>();
        ulong a = 0, b = 0;
        var hook = X64ContextHook.HookContext((ulong)function.Address + HookOffset, context =>
        {
            a = context.Pointer->RDI;
            b = context.Pointer->RSI;
            context.Pointer->RBX = 10;
        });

        Assert.Equal(41, f(1, 2));
        Assert.Equal((1UL, 2UL), (a, b));
        hook.Dispose();
        Assert.Equal(9, f(1, 2));
    }

    [Theory]
    [InlineData(OverwrittenInstructionPlacement.AfterCallback, X64SmartCPUContextRegs.All, 1, 41)]
    [InlineData(OverwrittenInstructionPlacement.AfterCallback, X64SmartCPUContextRegs.All, 2, -1)]
    [InlineData(OverwrittenInstructionPlacement.BeforeCallback, X64SmartCPUContextRegs.All, 1, 9)]
    [InlineData(OverwrittenInstructionPlacement.AfterCallback, X64SmartCPUContextRegs.All & ~X64SmartCPUContextRegs.RBX, 1, 9)]
    public void PlacementAndRegisters_DecideWhatTheCallbackReadsAndWhatIsRestored(
        OverwrittenInstructionPlacement placement, X64SmartCPUContextRegs registers, long a, long expected)
    {
        using var function = ContextFunction();
        var f = function.GetDelegate<Fn2>();
        ulong rax = 0;
        var options = ContextHookOptions.Default with { Placement = placement, Registers = registers };
        using var hook = new X64InlineHook((ulong)function.Address + HookOffset, options.HookSize, NullLogger.Instance, "context");
        hook.Generate(ContextStub.CreateGenerator(hook, context =>
        {
            rax = context.Pointer->RAX;
            context.Pointer->RBX = 10;
        }, options));
        hook.Enable();

        // The flags of the cmp before the hook still drive the cmove after it (a == b row).
        Assert.Equal(expected, f(a, 2));
        // Before the callback, the overwritten instructions have already computed rax.
        if (placement == OverwrittenInstructionPlacement.BeforeCallback)
            Assert.Equal(9UL, rax);
    }

    [Theory]
    [InlineData(CallbackErrorMode.Ignore, false, 9)]
    [InlineData(CallbackErrorMode.Recover, false, 41)]
    [InlineData(CallbackErrorMode.Recover, true, 41)]
    public void Guard_UndoesWhatAThrowingCallbackWroteAndRecoverRunsTheRecoveryAction(CallbackErrorMode mode, bool recoveryThrows, long expected)
    {
        using var function = ContextFunction();
        var f = function.GetDelegate<Fn2>();
        Exception? seen = null;
        var options = ContextHookOptions.Default with
        {
            ErrorMode = mode,
            RecoveryAction = (context, exception) =>
            {
                seen = exception;
                context.Pointer->RBX = 10;
                if (recoveryThrows)
                    throw new InvalidOperationException("recovery");
            },
        };
        using var hook = X64ContextHook.HookContext((ulong)function.Address + HookOffset, context =>
        {
            context.Pointer->RDI = 100;
            throw new InvalidOperationException("callback");
        }, options);

        Assert.Equal(expected, f(1, 2));
        Assert.Equal(mode == CallbackErrorMode.Recover ? "callback" : null, seen?.Message);
    }

    /// <summary>
    /// An exception leaving a reverse P/Invoke callback ends the process on .NET, so Throw is checked
    /// where it is decided: the callback is handed over without a wrapper.
    /// </summary>
    [Fact]
    public void Guard_InThrowModeHandsTheCallbackOverUnwrapped()
    {
        ContextHookDelegate callback = _ => { };
        var options = ContextHookOptions.Default with { ErrorMode = CallbackErrorMode.Throw };
        Assert.Same(callback, ContextStub.Guard(callback, options, 0x1000, NullLogger.Instance));
    }
}
