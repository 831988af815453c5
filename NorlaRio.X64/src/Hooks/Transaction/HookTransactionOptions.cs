using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;
using NorlaRio.Core.Memory.Scanners;

namespace NorlaRio.X64.Hooks.Transaction;

/// <summary>
/// Configures how a transaction resolves symbols and publishes hooks.
/// </summary>
public sealed record HookTransactionOptions
{
    /// <summary>Gets the failure mode mirrored by handles created by the transaction.</summary>
    public TransactionFailureMode FailureMode { get; init; } = TransactionFailureMode.ThrowOnAccess;

    /// <summary>Gets an explicit backend, or <c>null</c> to resolve the shared/default backend.</summary>
    public IHookBackend? Backend { get; init; }

    /// <summary>Gets whether AOB scanning may use the shared worker pool.</summary>
    public bool ParallelScan { get; init; } = true;

    /// <summary>Gets cache options for module scans. Null disables caching.</summary>
    public AobCacheOptions? AobCache { get; init; }

    /// <summary>Gets whether hooks are installed when the transaction commits.</summary>
    public bool InstallOnCommit { get; init; } = true;

    /// <summary>
    /// Gets whether <see cref="IHook"/> instances created from this transaction are removed when the
    /// transaction is disposed. Set to <c>false</c> when generated hooks remain owned by a catalog,
    /// manager, or session while only the transaction should be discarded.
    /// </summary>
    public bool OwnsHooks { get; init; } = true;

    /// <summary>Gets the default transaction options.</summary>
    public static HookTransactionOptions Default { get; } = new();

    /// <summary>Resolves <see cref="Backend"/> through the shared hook backend registry.</summary>
    /// <returns>The explicit backend when configured; otherwise the process shared x64 backend.</returns>
    public IHookBackend ResolveBackend()
        => HookBackends.Resolve(Backend);
}
