/*
 * Base for the transaction's descriptors, holding each target's name, pattern, resolved address or
 * failure text, and the built hook. Subclasses set Hook in Prepare and report through Publish or
 * Reject.
 */
using System;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Core.Memory.Scanners;

namespace NorlaRio.X64.Hooks.Transaction.Descriptors;

internal abstract class HookDescriptor
{
    protected HookDescriptor(string name, HookTarget target)
    {
        Name = name;
        Target = target;
    }

    public string Name { get; }

    public HookTarget Target { get; }

    public CompiledPattern? Pattern { get; set; }

    public ulong ResolvedAddress { get; set; }

    public string? ResolutionFailure { get; set; }

    public IHook? Hook { get; protected set; }

    public abstract void Prepare(ulong address, in HookBuildContext context);

    public abstract void Publish();

    public abstract void Reject(Exception failure);

    public void Discard()
    {
        // The finally clears Hook even if Dispose throws, so a second Discard finds null and
        // disposes nothing; with a null Hook, the ?. skips Dispose entirely.
        try { ((IDisposable?)Hook)?.Dispose(); }
        finally { Hook = null; }
    }
}
