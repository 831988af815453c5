/*
 * Turns one named target into a plain x64 inline hook. Prepare creates the hook at the address it
 * is given with the stored size, runs the caller's generator into it and exposes it as Hook. After
 * that, Publish attaches it with ResolvedAddress to the handle, or Reject forwards a failure.
 */
using System;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;

namespace NorlaRio.X64.Hooks.Transaction.Descriptors;

internal sealed class InlineDescriptor : HookDescriptor
{
    private readonly HookHandle<X64InlineHook> _handle;
    private readonly InlineHookGenerator _generator;
    private readonly int _hookSize;
    private X64InlineHook? _hook;

    public InlineDescriptor(
        string name,
        HookTarget target,
        HookHandle<X64InlineHook> handle,
        InlineHookGenerator generator,
        int hookSize) : base(name, target)
    {
        _handle = handle;
        _generator = generator;
        _hookSize = hookSize;
    }

    public override void Prepare(ulong address, in HookBuildContext context)
    {
        var logger = context.CreateLogger(nameof(X64InlineHook));
        _hook = new X64InlineHook(address, _hookSize, logger, Name);
        _hook.Generate(_generator);
        Hook = _hook;
    }

    public override void Publish()
        => _handle.Attach(_hook!, ResolvedAddress);

    public override void Reject(Exception failure)
        => _handle.Reject(failure);
}
