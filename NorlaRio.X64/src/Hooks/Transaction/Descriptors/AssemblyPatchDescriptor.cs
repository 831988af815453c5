/*
 * Turns one named target into an x64 assembly patch during a transaction. Prepare builds the patch
 * at the address it is given, limited to the stored byte count, runs the stored generator into it
 * and exposes it as Hook. Publish then attaches that patch and ResolvedAddress to the caller's
 * handle, while Reject passes a failure to the same handle.
 */
using System;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;

namespace NorlaRio.X64.Hooks.Transaction.Descriptors;

internal sealed class AssemblyPatchDescriptor : HookDescriptor
{
    private readonly HookHandle<X64AssemblyPatch> _handle;
    private readonly AssemblyPatchGenerator _generator;
    private readonly int _maxByteCount;
    private X64AssemblyPatch? _patch;

    public AssemblyPatchDescriptor(
        string name,
        HookTarget target,
        HookHandle<X64AssemblyPatch> handle,
        AssemblyPatchGenerator generator,
        int maxByteCount) : base(name, target)
    {
        _handle = handle;
        _generator = generator;
        _maxByteCount = maxByteCount;
    }

    public override void Prepare(ulong address, in HookBuildContext context)
    {
        var logger = context.CreateLogger(nameof(X64AssemblyPatch));
        _patch = new X64AssemblyPatch(address, _maxByteCount, logger, Name);
        _patch.Generate(_generator);
        // Storing the patch in Hook is what lets the base class's Discard dispose it later.
        Hook = _patch;
    }

    public override void Publish()
        => _handle.Attach(_patch!, ResolvedAddress);

    public override void Reject(Exception failure)
        => _handle.Reject(failure);
}
