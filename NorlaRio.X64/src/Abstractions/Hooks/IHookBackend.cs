using System;
using Microsoft.Extensions.Logging;
using NorlaRio.X64.Hooks;

namespace NorlaRio.Abstractions.Hooks;

/// <summary>
/// Builds detours. A transaction without an explicit backend uses <see cref="HookBackends.Resolve"/>.
/// </summary>
public interface IHookBackend
{
    IDetour<TFunction> CreateDetour<TFunction>(ref DetourRequest<TFunction> request) where TFunction : Delegate;
}

/// <summary>
/// A hook that sends a function to a managed callback. <see cref="Original"/> runs the function as
/// it was, so the callback can call through.
/// </summary>
public interface IDetour<TFunction> : IHook where TFunction : Delegate
{
    TFunction Original { get; }
}

/// <summary>
/// What a backend needs to build a detour.
/// </summary>
public struct DetourRequest<TFunction> where TFunction : Delegate
{
    public string Name { get; init; }

    public ulong TargetAddress { get; init; }

    public TFunction Callback { get; init; }

    /// <summary>When set, the patched target jumps to its stub, which goes on to the callback.</summary>
    public IDetourIntermediaryFactory? IntermediaryFactory { get; init; }

    public ILogger? Logger { get; init; }
}

/// <summary>
/// Makes the stub that a detoured target jumps to on its way to the callback.
/// </summary>
public interface IDetourIntermediaryFactory
{
    /// <summary>Returns the address of a stub that ends up at <paramref name="callbackAddress"/>.</summary>
    ulong CreateIntermediary(ulong targetAddress, ulong callbackAddress);
}

public static class HookBackends
{
    /// <summary>The given backend, else the shared x64 backend of the process.</summary>
    public static IHookBackend Resolve(IHookBackend? backend) => backend ?? X64HookBackend.Shared;
}
