/*
 * Turns one named target into a detour of delegate type TFunction. Unlike the other descriptors,
 * it builds no code itself. Prepare packs the name, address, callback and optional intermediary
 * factory into a request, lets the context's backend create the detour, and stores that detour as
 * Hook. Publish and Reject then pass the detour or a failure to the caller's handle.
 */
using System;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;

namespace NorlaRio.X64.Hooks.Transaction.Descriptors;

internal sealed class DetourDescriptor<TFunction> : HookDescriptor where TFunction : Delegate
{
    private readonly DetourHandle<TFunction> _handle;
    private readonly TFunction _callback;
    private readonly IDetourIntermediaryFactory? _intermediaryFactory;
    private IDetour<TFunction>? _detour;

    public DetourDescriptor(
        string name,
        HookTarget target,
        DetourHandle<TFunction> handle,
        TFunction callback,
        IDetourIntermediaryFactory? intermediaryFactory = null) : base(name, target)
    {
        _handle = handle;
        _callback = callback;
        _intermediaryFactory = intermediaryFactory;
    }

    public override void Prepare(ulong address, in HookBuildContext context)
    {
        var request = new DetourRequest<TFunction>
        {
            Name = Name,
            TargetAddress = address,
            Callback = _callback,
            IntermediaryFactory = _intermediaryFactory,
            Logger = context.CreateLogger("Detour:" + Name)
        };
        _detour = context.Backend.CreateDetour<TFunction>(ref request);
        Hook = _detour;
    }

    public override void Publish()
        => _handle.Attach(_detour!, ResolvedAddress);

    public override void Reject(Exception failure)
        => _handle.Reject(failure);
}
