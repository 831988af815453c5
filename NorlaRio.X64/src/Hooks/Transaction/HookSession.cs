using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;
using NorlaRio.Core.Memory;

namespace NorlaRio.X64.Hooks.Transaction;

/// <summary>
/// Owns a scanned region and one or more hook transactions. Every registration from every
/// transaction resolves in a single pass over the region, and the commit result is shared.
///
/// Disposing the session disposes every installed hook in reverse order of
/// installation and, when it owns the region, releases the scanned memory.
/// </summary>
public sealed class HookSession : IDisposable
{
    private readonly ILoggerFactory? _loggerFactory;
    private readonly bool _ownsRegion;
    private readonly ScanRegion _region;
    private readonly ILogger _logger;
    private readonly List<HookTransaction> _transactions;
    private readonly List<IHook> _hooks;
    private bool _disposed;

    public HookSession(
        ScanRegion region,
        ILoggerFactory? loggerFactory = null,
        HookTransactionOptions? options = null,
        bool ownsRegion = false)
    {
        _loggerFactory = loggerFactory;
        _ownsRegion = ownsRegion;
        _region = region ?? throw new ArgumentNullException(nameof(region));
        _logger = loggerFactory?.CreateLogger("HookSession") ?? NullLogger.Instance;
        _transactions = new List<HookTransaction>();
        _hooks = new List<IHook>();
        Options = options ?? HookTransactionOptions.Default;
    }

    public HookTransactionOptions Options { get; }

    /// <summary>
    /// The wrapper is a live view, so hooks added by later commits show through it.
    /// </summary>
    public IReadOnlyList<IHook> Hooks => new ReadOnlyCollection<IHook>(_hooks);

    /// <summary>The result of the session commit, available once <see cref="Commit"/> has run.</summary>
    public CommitResult? Result { get; private set; }

    /// <summary>
    /// With no name given, CallerMemberName names the transaction after the calling method.
    /// </summary>
    public HookTransaction BeginTransaction([CallerMemberName] string name = "")
    {
        ThrowIfDisposed();
        var transaction = new HookTransaction(_region, _loggerFactory, Options, name);
        _transactions.Add(transaction);
        return transaction;
    }

    /// <summary>
    /// Commits every pending registration from every unfinished transaction as one batch.
    /// Returns the shared result.
    /// </summary>
    public CommitResult Commit()
    {
        ThrowIfDisposed();

        var committing = new List<HookTransaction>();
        var descriptors = new List<Descriptors.HookDescriptor>();
        foreach (var transaction in _transactions)
        {
            // Only open transactions with registrations join the batch, so a second Commit does
            // not resubmit transactions it has already taken.
            if (transaction.State is not TransactionState.Building || transaction.Descriptors.Count == 0)
            {
                continue;
            }

            transaction.BeginSessionCommit();
            committing.Add(transaction);
            descriptors.AddRange(transaction.Descriptors);
        }

        if (descriptors.Count == 0)
        {
            _logger.LogInformation("Nothing to commit: no transaction has pending registrations.");
            // An empty commit still replaces Result, with zero counts and timings.
            Result = new CommitResult(Array.Empty<IHook>(), Array.Empty<HookFailure>(), 0, 0, 0);
            return Result;
        }

        _logger.LogInformation("Committing {Descriptors} hooks from {Transactions} transactions against {Region}.", descriptors.Count, committing.Count, _region);

        var faulted = false;
        CommitResult? result = null;
        try
        {
            Result = result = HookCommitPipeline.Execute(_region, descriptors, Options, _loggerFactory, _logger, _hooks);
            return Result;
        }
        catch
        {
            faulted = true;
            throw;
        }
        finally
        {
            // Runs after both success and an atomic throw, so every committing transaction gets
            // its hooks and a completion call with the faulted flag.
            foreach (var transaction in committing)
            {
                foreach (var descriptor in transaction.Descriptors)
                {
                    if (descriptor.Hook is not null)
                    {
                        transaction.HookSink.Add(descriptor.Hook);
                    }
                }
                // When this batch set no result, a placeholder carries its size and zero timings.
                transaction.CompleteSessionCommit(result ?? new CommitResult(Array.Empty<IHook>(), Array.Empty<HookFailure>(), descriptors.Count, 0, 0), faulted);
            }
        }
    }

    /// <summary>Disables every installed hook in reverse order.</summary>
    public void DisableAll()
    {
        // Reverse order undoes installation; a hook that fails to disable is logged and the rest
        // still run.
        for (var index = _hooks.Count - 1; index >= 0; index--)
        {
            try
            {
                _hooks[index].Disable();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Name}] failed to disable.", _hooks[index].Name);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before any cleanup, so a repeated call returns at once.
        _disposed = true;

        for (var index = _hooks.Count - 1; index >= 0; index--)
        {
            try
            {
                ((IDisposable)_hooks[index]).Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Name}] failed to dispose.", _hooks[index].Name);
            }
        }
        _hooks.Clear();

        foreach (var transaction in _transactions)
        {
            transaction.Dispose();
        }
        _transactions.Clear();

        // The region is released last, after every hook and transaction, and only when this
        // session was given ownership.
        if (_ownsRegion)
        {
            _region.Dispose();
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(HookSession));
        }
    }
}
