/*
 * Gathers hook descriptors, each paired with the handle returned to the caller, while the
 * transaction is in the Building state. Commit moves it to Committing and hands the region,
 * descriptors and options to the commit pipeline, which fills the handles and HookSink. The state
 * then becomes Committed, or RolledBack if the pipeline throws. Begin and complete are separate
 * internal steps, so a session can drive the same state changes around a batch commit. Dispose
 * removes the installed hooks only when the options say the transaction owns them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;
using NorlaRio.Core.Logging;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Memory.Scanners;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Hooks.Context;
using NorlaRio.X64.Hooks.Transaction.Descriptors;

namespace NorlaRio.X64.Hooks.Transaction;

/// <summary>
/// Collects hook registrations against one region and installs them in one commit. Each
/// registration returns a handle that holds its hook once the commit has run.
/// </summary>
public sealed class HookTransaction : IDisposable
{
    private readonly ScanRegion _region;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Kept in registration order and passed to the pipeline as is.
    /// </summary>
    private readonly List<HookDescriptor> _descriptors = new();
    private bool _disposed;

    public HookTransaction(ScanRegion region, ILoggerFactory? loggerFactory, HookTransactionOptions options, string name)
    {
        _region = region ?? throw new ArgumentNullException(nameof(region));
        _loggerFactory = loggerFactory;
        Options = options ?? throw new ArgumentNullException(nameof(options));
        Name = name;
        // A null factory falls back to NullLogger, so logging calls never need a null check.
        _logger = loggerFactory?.CreateLogger("HookTransaction:" + name) ?? NullLogger.Instance;
    }

    public string Name { get; }

    public HookTransactionOptions Options { get; }

    /// <summary>
    /// Moves Building, then Committing, then Committed or RolledBack, so each transaction commits
    /// at most once.
    /// </summary>
    public TransactionState State { get; private set; } = TransactionState.Building;

    internal IReadOnlyList<HookDescriptor> Descriptors => _descriptors;

    /// <summary>The hooks this transaction installed; a session adds its share after a batch commit.</summary>
    internal List<IHook> HookSink { get; } = new();

    public HookHandle<X64InlineHook> Inline(string name, HookTarget target, InlineHookGenerator generator, int hookSize = X64InlineHook.AbsoluteJumpSize)
    {
        var handle = new HookHandle<X64InlineHook>(name);
        // The handle goes into the descriptor, where the pipeline can Attach or Reject it, and is
        // also returned to the caller, who reads it after the commit.
        return Register(new InlineDescriptor(name, target, handle, generator, hookSize), handle);
    }

    public HookHandle<X64InlineHook> ContextHook(string name, HookTarget target, ContextHookDelegate callback, ContextHookOptions? options = null)
    {
        var handle = new HookHandle<X64InlineHook>(name);
        // A null options value is replaced by the default here, at registration, not at commit.
        return Register(new ContextHookDescriptor(name, target, handle, callback, options ?? ContextHookOptions.Default), handle);
    }

    public HookHandle<X64FunctionCloneHook> CloneHook(string name, HookTarget target, IEnumerable<FunctionClonePatch> patches, FunctionScanOptions? scanOptions = null)
    {
        var handle = new HookHandle<X64FunctionCloneHook>(name);
        return Register(new CloneHookDescriptor(name, target, handle, patches, scanOptions), handle);
    }

    public HookHandle<X64AssemblyPatch> AssemblyPatch(string name, HookTarget target, AssemblyPatchGenerator generator, int maxByteCount)
    {
        var handle = new HookHandle<X64AssemblyPatch>(name);
        return Register(new AssemblyPatchDescriptor(name, target, handle, generator, maxByteCount), handle);
    }

    public DetourHandle<TFunction> Detour<TFunction>(string name, HookTarget target, TFunction callback, IDetourIntermediaryFactory? intermediaryFactory = null)
        where TFunction : Delegate
    {
        var handle = new DetourHandle<TFunction>(name);
        return Register(new DetourDescriptor<TFunction>(name, target, handle, callback, intermediaryFactory), handle);
    }

    /// <summary>
    /// Resolves, prepares, installs and publishes every registration. Under the atomic failure
    /// mode a failure undoes the commit and throws <see cref="HookTransactionException"/>.
    /// </summary>
    public CommitResult Commit()
    {
        BeginSessionCommit();
        try
        {
            // HookSink is where installed hooks are collected; Dispose later walks that same list.
            var result = HookCommitPipeline.Execute(_region, _descriptors, Options, _loggerFactory, _logger, HookSink);
            CompleteSessionCommit(result, faulted: false);
            return result;
        }
        catch
        {
            // Any exception leaves the transaction RolledBack, and a retry then fails in
            // BeginSessionCommit because the state is no longer Building.
            State = TransactionState.RolledBack;
            throw;
        }
    }

    internal void BeginSessionCommit()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second Commit after a successful one throws here, since the state is then Committed.
        if (State != TransactionState.Building)
            throw new InvalidOperationException($"Transaction '{Name}' is {State}, not {TransactionState.Building}.");
        State = TransactionState.Committing;
    }

    internal void CompleteSessionCommit(CommitResult result, bool faulted)
    {
        // A faulted completion sets RolledBack and logs nothing; only success logs the counts and
        // time.
        State = faulted ? TransactionState.RolledBack : TransactionState.Committed;
        if (!faulted)
            _logger.HookTransactionCommitComplete(result.Hooks.Count, result.Registered, result.ElapsedMilliseconds);
    }

    /// <summary>Removes the installed hooks, newest first, when <see cref="HookTransactionOptions.OwnsHooks"/> is set.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Without ownership the hooks stay installed and HookSink is left unchanged.
        if (!Options.OwnsHooks)
            return;

        // Walks from last to first so hooks are removed in the reverse of the order they were
        // added. The cast relies on every hook also being IDisposable.
        for (var index = HookSink.Count - 1; index >= 0; index--)
        {
            // Each disposal has its own try, so one failing hook does not stop the others from
            // being removed.
            try
            {
                ((IDisposable)HookSink[index]).Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Name}] failed to dispose.", HookSink[index].Name);
            }
        }
        // Cleared after the loop, so the list never holds hooks that have already been disposed.
        HookSink.Clear();
    }

    private THandle Register<THandle>(HookDescriptor descriptor, THandle handle)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (State != TransactionState.Building)
            throw new InvalidOperationException($"Transaction '{Name}' is {State}; no more hooks can be registered.");

        // If parsing throws, the exception reaches the registering call and the descriptor is
        // never added.
        if (descriptor.Target.RequiresScan)
            descriptor.Pattern = CompiledPattern.Parse(descriptor.Target.Text!);
        _descriptors.Add(descriptor);
        return handle;
    }
}
