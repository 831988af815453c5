/*
 * Turns one named target into an x64 function clone hook during a transaction. Prepare creates the
 * clone hook at the address it is given, using the stored clone patches and optional scan options,
 * compiles it and exposes it as Hook. Publish attaches it with ResolvedAddress to the caller's
 * handle, and Reject forwards a failure to that handle.
 */
using System;
using System.Collections.Generic;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;
using NorlaRio.X64.Assembly;

namespace NorlaRio.X64.Hooks.Transaction.Descriptors;

internal sealed class CloneHookDescriptor : HookDescriptor
{
    private readonly HookHandle<X64FunctionCloneHook> _handle;
    private readonly IEnumerable<FunctionClonePatch> _patches;
    private readonly FunctionScanOptions? _scanOptions;
    private X64FunctionCloneHook? _hook;

    public CloneHookDescriptor(
        string name,
        HookTarget target,
        HookHandle<X64FunctionCloneHook> handle,
        IEnumerable<FunctionClonePatch> patches,
        FunctionScanOptions? scanOptions = null) : base(name, target)
    {
        _handle = handle;
        _patches = patches;
        _scanOptions = scanOptions;
    }

    public override void Prepare(ulong address, in HookBuildContext context)
    {
        var logger = context.CreateLogger(nameof(X64FunctionCloneHook));
        _hook = new X64FunctionCloneHook(address, _patches, logger, _scanOptions, Name);
        // Compile runs inside Prepare, so if it throws, Hook is not set from this call and Publish
        // has nothing new to attach.
        _hook.Compile();
        Hook = _hook;
    }

    public override void Publish()
        => _handle.Attach(_hook!, ResolvedAddress);

    public override void Reject(Exception failure)
        => _handle.Reject(failure);
}
