/*
 * Turns one named target into an x64 inline hook that runs a context callback. Prepare sizes the
 * inline hook from the options and wraps the callback with ContextStub.Guard. It then builds a
 * generator from the hook and the wrapped callback and generates the hook's code. Publish and
 * Reject pass the result or a failure to the caller's handle.
 */
using System;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Hooks.Context;

namespace NorlaRio.X64.Hooks.Transaction.Descriptors;

internal sealed class ContextHookDescriptor : HookDescriptor
{
    private readonly HookHandle<X64InlineHook> _handle;
    private readonly ContextHookDelegate _callback;
    private readonly ContextHookOptions _options;
    private X64InlineHook? _hook;

    public ContextHookDescriptor(
        string name,
        HookTarget target,
        HookHandle<X64InlineHook> handle,
        ContextHookDelegate callback,
        ContextHookOptions options) : base(name, target)
    {
        _handle = handle;
        _callback = callback;
        _options = options;
    }

    public override void Prepare(ulong address, in HookBuildContext context)
    {
        var logger = context.CreateLogger(nameof(X64InlineHook));
        _hook = new X64InlineHook(address, _options.HookSize, logger, Name);
        // The callback is wrapped before the generator is built, so the generated code reaches it
        // only through that wrapper.
        var guarded = ContextStub.Guard(_callback, _options, address, logger, Name);
        _hook.Generate(ContextStub.CreateGenerator(_hook, guarded, _options));
        Hook = _hook;
    }

    public override void Publish()
        => _handle.Attach(_hook!, ResolvedAddress);

    public override void Reject(Exception failure)
        => _handle.Reject(failure);
}
