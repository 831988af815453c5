using System;
using System.Collections.Generic;

namespace NorlaRio.Abstractions.Hooks.Transaction;

/// <summary>
/// ThrowOnAccess commits what it can and makes rejected handles throw; Atomic undoes the whole
/// commit at the first failure and throws.
/// </summary>
public enum TransactionFailureMode
{
    ThrowOnAccess,
    Atomic,
}

public enum HookFailurePhase
{
    Resolving,
    Preparing,
    Installing,
}

public sealed record HookFailure(string Name, HookTarget Target, HookFailurePhase Phase, string Message, Exception? Exception);

/// <summary>
/// The outcome of a commit: the hooks it produced, the registrations it rejected, and its timings.
/// </summary>
public sealed class CommitResult
{
    public CommitResult(IReadOnlyList<IHook> hooks, IReadOnlyList<HookFailure> failures, int registered,
                        long scanMilliseconds, long elapsedMilliseconds)
    {
        Hooks = hooks;
        Failures = failures;
        Registered = registered;
        ScanMilliseconds = scanMilliseconds;
        ElapsedMilliseconds = elapsedMilliseconds;
    }

    public IReadOnlyList<IHook> Hooks { get; }

    public IReadOnlyList<HookFailure> Failures { get; }

    public int Registered { get; }

    public long ScanMilliseconds { get; }

    public long ElapsedMilliseconds { get; }

    public override string ToString()
    {
        var text = $"{Hooks.Count} of {Registered} hooks committed, {Failures.Count} failed (scan {ScanMilliseconds}ms, total {ElapsedMilliseconds}ms)";
        foreach (var failure in Failures)
            text += $"; [{failure.Name}] {failure.Phase}: {failure.Message}";
        return text;
    }
}

public sealed class HookTransactionException : Exception
{
    public HookTransactionException(string hookName, string message, Exception? inner)
        : base($"[{hookName}] {message}", inner)
    {
        HookName = hookName;
    }

    public string HookName { get; }
}
