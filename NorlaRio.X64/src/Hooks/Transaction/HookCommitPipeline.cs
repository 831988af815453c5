/*
 * Resolves each hook descriptor to an address, prepares the ones that resolved, optionally enables
 * them, and publishes whatever counts as installed. The result is a CommitResult that lists
 * failures by phase. ResolveAll runs first, so every address is known before any hook is built.
 * Pattern targets are matched in one AOB resolution pass; absolute, module-offset and export
 * targets are computed directly afterwards. The prepared and installed lists, plus the caller's
 * installedSink, are the state shared with Reject and Rollback. Under the atomic failure mode, the
 * first rejection undoes that state and throws out of Execute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Abstractions.Hooks.Transaction;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Memory.Scanners;
using NorlaRio.Core.Utilities;
using NorlaRio.X64.Hooks.Transaction.Descriptors;

namespace NorlaRio.X64.Hooks.Transaction;

/// <summary>
/// The staged install pipeline executed by every commit:
/// <code>
/// [Resolving]  offsets and absolute addresses.
/// [Prepared]   generator backend constructed and Prepare returned.
/// [Installed]  hooks enabled when InstallOnCommit is set.
/// [Published]  Publish called on every installed descriptor.
/// [Rolled back] under the atomic failure mode a failure disables installed hooks in
///              reverse order, releases the prepared ones, and throws.
/// </code>
/// </summary>
internal static class HookCommitPipeline
{
    public static CommitResult Execute(
        ScanRegion region,
        IReadOnlyList<HookDescriptor> descriptors,
        HookTransactionOptions options,
        ILoggerFactory? loggerFactory,
        ILogger logger,
        List<IHook> installedSink)
    {
        // The stopwatch spans the whole commit, including the scan. Scan time is also reported
        // separately from ResolveAll.
        var stopwatch = Stopwatch.StartNew();
        var failures = new List<HookFailure>();
        var prepared = new List<HookDescriptor>();
        // The installed list is always a subset of prepared. Rollback relies on this to report the
        // prepared-only count as prepared minus installed.
        var installed = new List<HookDescriptor>();

        // One build context, holding the chosen generator backend and the logger factory, is
        // shared by every Prepare call.
        var buildContext = new HookBuildContext(options.ResolveBackend(), loggerFactory);
        var rollbackOnFailure = options.FailureMode == TransactionFailureMode.Atomic;

        // Resolution finishes before anything is prepared. In atomic mode, an unresolved target
        // therefore throws while the prepared and installed lists are still empty, and no patch
        // has been written.
        var scanMilliseconds = ResolveAll(region, descriptors, options, logger);

        var attempted = new List<HookDescriptor>(descriptors.Count);
        for (var index = 0; index < descriptors.Count; index++)
        {
            var descriptor = descriptors[index];
            // Zero is the unresolved marker, because ResolveAll resets every descriptor to 0
            // before resolving.
            if (descriptor.ResolvedAddress == 0)
            {
                Reject(descriptor, HookFailurePhase.Resolving, DescribeResolveFailure(descriptor), null, failures, prepared, installed, installedSink, logger, rollbackOnFailure);
                continue;
            }

            attempted.Add(descriptor);
        }

        for (var index = 0; index < attempted.Count; index++)
        {
            var descriptor = attempted[index];
            try
            {
                descriptor.Prepare(descriptor.ResolvedAddress, buildContext);
                // A null hook counts as a preparation failure. Every entry in prepared therefore
                // has a hook, which the later Hook! accesses depend on.
                if (descriptor.Hook is null)
                {
                    throw new InvalidOperationException("Descriptor produced no hook.");
                }
                prepared.Add(descriptor);
                logger.LogTrace("[{Name}] prepared for 0x{Address:X16}.", descriptor.Name, descriptor.ResolvedAddress);
            }
            catch (Exception ex)
            {
                // The descriptor is released here because it was never added to prepared, so
                // Rollback would not release it.
                descriptor.Discard();
                Reject(descriptor, HookFailurePhase.Preparing, "Hook preparation failed.", ex, failures, prepared, installed, installedSink, logger, rollbackOnFailure);
            }
        }

        if (options.InstallOnCommit)
        {
            for (var index = 0; index < prepared.Count; index++)
            {
                var descriptor = prepared[index];
                try
                {
                    // A hook enters installed and the caller's sink only after Enable returns. A
                    // throwing Enable leaves both lists unchanged.
                    descriptor.Hook!.Enable();
                    installed.Add(descriptor);
                    installedSink.Add(descriptor.Hook);
                }
                catch (Exception ex)
                {
                    descriptor.Discard();
                    Reject(descriptor, HookFailurePhase.Installing, "Writing the patch failed.", ex, failures, prepared, installed, installedSink, logger, rollbackOnFailure);
                }
            }
        }
        else
        {
            // Without InstallOnCommit, prepared hooks count as installed and are reported and
            // added to the sink, but Enable is never called.
            foreach (var descriptor in prepared)
            {
                installed.Add(descriptor);
                installedSink.Add(descriptor.Hook!);
            }
        }

        // Publish runs only after every install attempt. In atomic mode, any earlier failure has
        // already thrown, so nothing gets published.
        foreach (var descriptor in installed)
        {
            descriptor.Publish();
        }

        stopwatch.Stop();

        var hooks = new List<IHook>(installed.Count);
        foreach (var descriptor in installed)
        {
            hooks.Add(descriptor.Hook!);
        }

        // The total passed here is the full descriptor count, including every rejected descriptor.
        var result = new CommitResult(hooks, failures, descriptors.Count, scanMilliseconds, stopwatch.ElapsedMilliseconds);
        logger.LogInformation("Commit: {Result}", result);
        return result;
    }

    private static long ResolveAll(
        ScanRegion region,
        IReadOnlyList<HookDescriptor> descriptors,
        HookTransactionOptions options,
        ILogger logger)
    {
        // scanDescriptors and patterns are filled in step. The i-th resolved offset is read back
        // against scanDescriptors[i].
        var scanDescriptors = new List<HookDescriptor>();
        var patterns = new List<CompiledPattern>();
        for (var i = 0; i < descriptors.Count; i++)
        {
            // Clearing the address and failure first means a value left over from an earlier
            // commit cannot count as resolved.
            descriptors[i].ResolvedAddress = 0;
            descriptors[i].ResolutionFailure = null;
            if (descriptors[i].Target.RequiresScan && descriptors[i].Pattern is not null)
            {
                scanDescriptors.Add(descriptors[i]);
                patterns.Add(descriptors[i].Pattern!);
            }
        }

        var scanMilliseconds = 0L;
        if (patterns.Count > 0)
        {
            var resolution = AobCacheResolver.Resolve(region, patterns, options.AobCache, options.ParallelScan, logger);
            var resolvedOffsets = resolution.Offsets;
            scanMilliseconds = resolution.ScanMilliseconds;

            var resolved = 0;
            for (var i = 0; i < resolvedOffsets.Length; i++)
            {
                // A negative offset means no match. The descriptor keeps address 0 and is later
                // rejected with the not-found message.
                if (resolvedOffsets[i] < 0)
                {
                    continue;
                }

                var descriptor = scanDescriptors[i];
                var target = descriptor.Target;
                if (target.Kind == HookTargetKind.RelativeCall)
                {
                    // For a RelativeCall target, the hook goes on the callee of the CALL found at
                    // match + Offset, not on the matched bytes themselves.
                    if (!TryResolveRelativeCall(region, resolvedOffsets[i], target.Offset, out var callAddress, out var callTarget, out var failure))
                    {
                        descriptor.ResolutionFailure = failure;
                        continue;
                    }

                    descriptor.ResolvedAddress = callTarget;
                    resolved++;
                    logger.LogDebug("[{Name}] relative CALL at 0x{CallAddress:X16} resolved to 0x{TargetAddress:X16}.", descriptor.Name, callAddress, callTarget);
                    continue;
                }

                // Example: a match at offset 0x200 in a region based at 0x140000000 with Offset 4
                // gives 0x140000204, assuming ToAddress adds the base.
                descriptor.ResolvedAddress = ApplyOffset(region.ToAddress(resolvedOffsets[i]), target.Offset);
                resolved++;
            }

            if (resolution.CacheHitCount > 0)
            {
                logger.LogInformation("Loaded {CacheHitCount} of {PatternCount} AOB results from cache.", resolution.CacheHitCount, patterns.Count);
            }

            if (resolution.ScannedPatternCount > 0)
            {
                logger.LogInformation("Scanned {ScannedPatternCount} of {PatternCount} patterns across {RegionSize} bytes in one pass: {Found} total resolved, {Missing} missing, {Elapsed}ms.",
                    resolution.ScannedPatternCount, patterns.Count, region.Length, resolved, patterns.Count - resolved, scanMilliseconds);
            }
        }

        // This second pass sets addresses for non-scan kinds. Its switch has no case for Pattern
        // or RelativeCall, so those kinds keep the values set above.
        foreach (var descriptor in descriptors)
        {
            var target = descriptor.Target;
            switch (target.Kind)
            {
                case HookTargetKind.Absolute:
                    descriptor.ResolvedAddress = ApplyOffset(target.Value, target.Offset);
                    break;
                case HookTargetKind.ModuleOffset:
                    // The ModuleOffset value is relative to the region base. For example, base
                    // 0x140000000 plus Value 0x1234 gives 0x140001234, before Offset is applied.
                    descriptor.ResolvedAddress = ApplyOffset(region.BaseAddress + target.Value, target.Offset);
                    break;
                case HookTargetKind.Export:
                    // Without an explicit module handle, the region base address is used as the
                    // module to search for the export.
                    if (NativeExports.TryResolve(target.Module != IntPtr.Zero ? target.Module : (IntPtr)(long)region.BaseAddress, target.Text!, out var exportAddress))
                    {
                        descriptor.ResolvedAddress = ApplyOffset(exportAddress, target.Offset);
                    }
                    break;
            }
        }

        return scanMilliseconds;
    }

    /// <summary>
    /// In an unchecked context, a negative offset cast to ulong wraps around. For example, 0x1000
    /// plus (ulong)(-8) gives 0xFF8.
    /// </summary>
    private static ulong ApplyOffset(ulong address, int offset) => offset == 0 ? address : address + (ulong)offset;

    private static bool TryResolveRelativeCall(
        ScanRegion region,
        long patternOffset,
        int callOffset,
        out ulong callAddress,
        out ulong callTarget,
        out string failure)
    {
        callAddress = 0;
        callTarget = 0;
        failure = string.Empty;

        long absoluteCallOffset;
        try
        {
            // checked turns an overflowing sum into the OverflowException handled below, instead
            // of a wrapped offset.
            absoluteCallOffset = checked(patternOffset + callOffset);
        }
        catch (OverflowException)
        {
            failure = $"Relative CALL offset overflowed for pattern match +{patternOffset} and callOffset {callOffset}.";
            return false;
        }

        // The CALL must start inside the region, so the slice below always has at least one byte.
        if (absoluteCallOffset < 0 || absoluteCallOffset >= region.Length)
        {
            failure = $"Relative CALL offset {callOffset} from pattern match +{patternOffset} falls outside the scan region.";
            return false;
        }

        callAddress = region.ToAddress(absoluteCallOffset);
        // Fifteen bytes is the longest x86 instruction. Near the end of the region, fewer bytes
        // are passed, and a CALL cut short fails to decode.
        var available = Math.Min(15, region.Length - (int)absoluteCallOffset);
        var span = region.Span.Slice((int)absoluteCallOffset, available);
        var bytes = span.ToArray();
        // The decoder's instruction pointer is set to callAddress, so NearBranchTarget is an
        // absolute address. For example, E8 with rel32 0x100 at 0x140001000 targets 0x140001000 +
        // 5 + 0x100 = 0x140001105.
        var decoder = Decoder.Create(64, new ByteArrayCodeReader(bytes), callAddress, DecoderOptions.None);
        var instruction = decoder.Decode();
        if (decoder.LastError != DecoderError.None || instruction.IsInvalid)
        {
            failure = $"Could not decode the expected direct relative CALL at 0x{callAddress:X16}.";
            return false;
        }

        // Requiring a near-branch operand excludes indirect calls through a register or memory,
        // whose target cannot be known statically.
        if (instruction.FlowControl != FlowControl.Call ||
            instruction.Op0Kind is not (OpKind.NearBranch16 or OpKind.NearBranch32 or OpKind.NearBranch64))
        {
            failure = $"Expected a direct relative CALL at 0x{callAddress:X16}, but decoded {instruction.Mnemonic} with operand kind {instruction.Op0Kind}.";
            return false;
        }

        callTarget = instruction.NearBranchTarget;
        // A zero target is refused because zero already means unresolved to Execute.
        if (callTarget == 0)
        {
            failure = $"Direct relative CALL at 0x{callAddress:X16} resolved to the null address.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A non-empty message recorded by ResolveAll wins. Otherwise the message is chosen from the
    /// target kind, and null or empty failures fall through to it.
    /// </summary>
    private static string DescribeResolveFailure(HookDescriptor descriptor) =>
        descriptor.ResolutionFailure switch
        {
            { Length: > 0 } failure => failure,
            _ when descriptor.Target.Kind == HookTargetKind.Pattern => "Pattern not found: " + descriptor.Target.Text,
            _ when descriptor.Target.Kind == HookTargetKind.RelativeCall => "Relative CALL pattern not found: " + descriptor.Target.Text,
            _ when descriptor.Target.Kind == HookTargetKind.Export => "Export not found: " + descriptor.Target.Text,
            _ => $"Target resolved to a null address: {descriptor.Target}",
        };

    private static void Rollback(List<HookDescriptor> prepared, List<HookDescriptor> installed, List<IHook> installedSink, ILogger logger)
    {
        logger.LogWarning("Rolling back {Installed} installed and {Prepared} prepared hooks.", installed.Count, prepared.Count - installed.Count);

        // Hooks are disabled in the reverse of enable order, and each one is removed from the
        // caller's sink so no disabled hook stays listed.
        for (var index = installed.Count - 1; index >= 0; index--)
        {
            try
            {
                installed[index].Hook?.Disable();
                installedSink.Remove(installed[index].Hook!);
            }
            catch (Exception ex)
            {
                // Each failure is logged and skipped, so one faulty hook does not stop the rest
                // from being rolled back.
                logger.LogError(ex, "[{Name}] failed to disable during rollback.", installed[index].Name);
            }
        }

        // Because installed is a subset of prepared, this loop releases every prepared descriptor,
        // including the ones just disabled.
        for (var index = prepared.Count - 1; index >= 0; index--)
        {
            try
            {
                prepared[index].Discard();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Name}] failed to release resources during rollback.", prepared[index].Name);
            }
        }

        // Emptying both lists leaves nothing for the caller to report as prepared or installed.
        prepared.Clear();
        installed.Clear();
    }

    private static void Reject(
        HookDescriptor descriptor,
        HookFailurePhase phase,
        string message,
        Exception? ex,
        List<HookFailure> failures,
        List<HookDescriptor> prepared,
        List<HookDescriptor> installed,
        List<IHook> installedSink,
        ILogger logger,
        bool rollbackOnFailure)
    {
        failures.Add(new HookFailure(descriptor.Name, descriptor.Target, phase, message, ex));
        // The descriptor always receives an exception. Resolve failures have none of their own, so
        // one is built from the message.
        descriptor.Reject(ex ?? new HookTransactionException(descriptor.Name, message, null));

        if (ex is null)
        {
            // Failures with no exception are logged as warnings, and failures with an exception as
            // errors.
            logger.LogWarning("[{Name}] {Phase} failed: {Message}", descriptor.Name, phase, message);
        }
        else
        {
            logger.LogError(ex, "[{Name}] {Phase} failed: {Message}", descriptor.Name, phase, message);
        }

        // In non-atomic mode, the failure is only recorded and the pipeline continues with the
        // remaining descriptors.
        if (!rollbackOnFailure)
        {
            return;
        }

        Rollback(prepared, installed, installedSink, logger);
        // This throw ends Execute at the first failure. The phase's original exception, if any, is
        // kept as the inner exception.
        throw new HookTransactionException(descriptor.Name, message, ex);
    }
}
