using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Memory.Scanners;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Assembly.Stateful;

namespace NorlaRio.X64.Memory.Scanners;

/// <summary>
/// Cursor-style wrapper over an AOB pattern search of x64 code.
/// </summary>
public sealed class DataScanner {
    private readonly ScanRegion _region;
    private readonly ILogger _logger;
    private readonly AobCacheResolver? _cacheResolver;

    /// <summary>
    /// Cursor state: _currentAddress is 0 after any failed Scan, and _scanSuccess gates Advance and
    /// every Try* reader.
    /// </summary>
    private ulong _currentAddress;
    private bool _scanSuccess;
    /// <summary>
    /// This is the label fallback for wrapped sites (see DescribeSite). Scan sets it and At clears
    /// it.
    /// </summary>
    private string? _lastPattern;

    private DataScanner(ScanRegion region, ILogger? logger, AobCacheOptions? aobCache) {
        _region = region ?? throw new ArgumentNullException(nameof(region));
        _logger = logger ?? NullLogger.Instance;
        // Without cache options, every Scan and ScanAll searches the region directly.
        _cacheResolver = aobCache == null ? null : new AobCacheResolver(_region, aobCache, _logger);
    }

    /// <summary>Create a DataScanner over a scan region.</summary>
    /// <example>
    /// <code>
    /// var scanner = DataScanner.Create(region, logger);
    /// Console.WriteLine($"0x{scanner.Scan("48 8B 8E ?? ?? ?? ?? 41 83 BE").CurrentAddress:X16}");
    /// </code>
    /// </example>
    public static DataScanner Create(ScanRegion region, ILogger? logger = null)
        => new DataScanner(region, logger, null);

    /// <summary>Create a DataScanner that resolves patterns through an AOB cache.</summary>
    public static DataScanner Create(ScanRegion region, ILogger? logger, AobCacheOptions aobCache)
        => new DataScanner(region, logger, aobCache
            ?? throw new ArgumentNullException(nameof(aobCache)));

    /// <summary>Create a DataScanner by copying an in-memory image.</summary>
    /// <remarks>
    /// Obsolete: it copies the whole region buffer on every call. 
    /// Use ScanRegion.FromModule/FromPointer and the ScanRegion overload so the search can run over the source region in place.
    /// </remarks>
    [Obsolete("Copies the whole region. Use ScanRegion.FromModule/FromPointer and the ScanRegion overload.")]
    public static DataScanner Create(ReadOnlySpan<byte> memory, ulong imageBase, ILogger? logger = null) 
        => new DataScanner(ScanRegion.Copy(memory, imageBase), logger, null);

    /// <summary>Create a DataScanner by copying an in-memory image with AOB cache.</summary>
    /// <remarks>
    /// Obsolete: it copies the whole region buffer on every call. 
    /// Use ScanRegion.FromModule/FromPointer and the ScanRegion overload so the search can run over the source region in place.
    /// </remarks>
    [Obsolete("Copies the whole region. Use ScanRegion.FromModule/FromPointer and the ScanRegion overload.")]
    public static DataScanner Create(ReadOnlySpan<byte> memory, ulong imageBase,
        ILogger? logger, AobCacheOptions aobCache)
        => new DataScanner(ScanRegion.Copy(memory, imageBase), logger, aobCache 
            ?? throw new ArgumentNullException(nameof(aobCache)));

    /// <summary>
    /// Absolute address of the last match, or 0 if the scan failed.
    /// </summary>
    public ulong CurrentAddress => _currentAddress;

    /// <summary>
    /// Offset of the last match from image base, or 0 if the scan failed.
    /// </summary>
    public long CurrentOffset => _scanSuccess ? _region.ToOffset(_currentAddress) : 0;

    /// <summary>True if the most recent scan matched a pattern.</summary>
    public bool Found => _scanSuccess;

    /// <summary>
    /// Searches the image for an AOB pattern, then offsets the match address.
    /// Sets <see cref="CurrentAddress"/> to 0 and <see cref="Found"/> to false on failure.
    /// </summary>
    public DataScanner Scan(string pattern, int offset = 0)
        => Scan(CompiledPattern.Parse(pattern), offset);

    /// <summary>
    /// Searches with an already compiled pattern instead of parsing an AOB <c>string</c>.
    /// </summary>
    /// <example>
    /// <code>
    /// CompiledPattern pattern = CompiledPattern.Parse("48 8B 8E ?? ?? ?? ?? 41 83 BE");
    /// var scanner = DataScanner.Create(region, logger);
    /// Console.WriteLine($"0x{scanner.Scan(pattern).CurrentAddress:X16}");
    /// </code>
    /// </example>
    public DataScanner Scan(CompiledPattern pattern, int offset = 0) {
        if (pattern == null) {
            throw new ArgumentNullException(nameof(pattern));
        }

        // It is set before the search, so even a failed scan updates the label.
        _lastPattern = pattern.Source;

        long rel;
        bool cacheHit = false;

        if (_cacheResolver == null) {
            rel = MultiPatternScanner.FindFirst(_region.Span, pattern);
        } else {
            // Only one pattern is passed, so Offsets[0] is its result; the check below treats any
            // negative offset as not found.
            AobCacheResolution resolution = _cacheResolver.Resolve(new[] { pattern }, allowParallel: false);
            rel = resolution.Offsets[0];
            // A count of 1 means the single requested pattern came from the cache.
            cacheHit = resolution.CacheHitCount == 1;
        }

        if (rel < 0) {
            _logger.LogError("Pattern not found: {Pattern}", pattern.Source);
            _scanSuccess = false;
            _currentAddress = 0;
            return this;
        }

        // The offset is applied only to a successful match. A negative offset wraps through the
        // ulong cast and subtracts: a match at 0x140001000 with offset -3 gives 0x140000FFD.
        _currentAddress = _region.ToAddress(rel) + (ulong)offset;
        _scanSuccess = true;

        if (cacheHit) {
            _logger.LogDebug("Pattern loaded from AOB cache: {Pattern}", pattern.Source);
        }

        _logger.LogDebug("Pattern matched at 0x{Address:X16}: {Pattern}", _currentAddress, pattern.Source);
        return this;
    }

    /// <summary>
    /// Sets the cursor (current address) to an absolute address without scanning.
    /// It is used when walking into existing code from a scan hit.
    /// </summary>
    /// <example>
    /// <code>
    /// IReadOnlyList&lt;ulong&gt; matches = scanner.ScanAll("48 8B 0D ?? ?? ?? ?? 8B 0D");
    /// var scan = scanner.At(matches[0]).Advance(7);
    /// </code>
    /// </example>
    /// <param name="address">The absolute address the cursor is set to.</param>
    /// <returns>This scanner.</returns>
    public DataScanner At(ulong address) {
        _currentAddress = address;
        // At(0) counts as a failed scan, so Advance and the Try* readers refuse to act on address
        // 0.
        _scanSuccess = address != 0;
        // This is cleared so DescribeSite labels the site by name or address, not by a pattern
        // that did not produce this address.
        _lastPattern = null;
        return this;
    }

    /// <summary>
    /// Moves the cursor forward (positive value) or backward (negative value)
    /// by some bytes, if the last scan succeeded.
    /// </summary>
    /// <param name="bytes">The value is added to the memory address of the cursor.</param>
    /// <returns>This scanner.</returns>
    /// <example>
    /// <code>
    /// var scan = scanner.At(address).Advance(7);
    /// Console.WriteLine($"0x{scan.CurrentAddress:X16}");
    /// </code>
    /// </example>
    public DataScanner Advance(int bytes) {
        // Advance is ignored after a failed scan, so CurrentAddress stays 0 rather than becoming
        // the byte count. Negative values wrap through ulong and subtract.
        if (_scanSuccess) {
            _currentAddress += (ulong)bytes;
        }

        return this;
    }

    /// <summary>
    /// Searches the image for every match of an AOB pattern, 
    /// returning the start address of each.
    /// Each is then offset by 'offset'.
    /// Stops after 'limit' matches. The cursor is left untouched.
    /// </summary>
    /// <example>
    /// <code> 
    /// var scanner = DataScanner.Create(region, logger);
    /// IReadOnlyList&lt;ulong&gt; matches = scanner.ScanAll("F7 52 ?? 39 62 ?? 7E");
    /// 
    /// for (int i = 0; i &lt; matches.Count; ++i) {
    ///     var scan = scanner.At(matches[i]);
    ///     Console.WriteLine($"Match '{i}': 0x{scan.CurrentAddress:X16}");
    /// }
    /// </code>
    /// </example>
    public IReadOnlyList<ulong> ScanAll(string pattern, int offset = 0, int limit = 64) {
        CompiledPattern compiled = CompiledPattern.Parse(pattern);
        List<ulong> results = new List<ulong>();

        if (_cacheResolver != null) {
            // The cache path applies the same limit and per-match offset as the direct search
            // below.
            AobCacheAllResolution resolution = _cacheResolver.ResolveAll(compiled, limit);

            foreach (long rel in resolution.Offsets) {
                results.Add(_region.ToAddress(rel) + (ulong)offset);
            }

            if (resolution.CacheHit) {
                _logger.LogDebug("Loaded {Count} matches from AOB cache: {Pattern}", results.Count, pattern);
            }

            _logger.LogDebug("Pattern matched {Count} times: {Pattern}", results.Count, pattern);

            return results;
        }

        ReadOnlySpan<byte> image = _region.Span;
        int from = 0;

        // The loop stops at limit matches or when the remaining slice is empty, so a limit of 0 or
        // less returns an empty list.
        while (results.Count < limit && from < image.Length) {
            long rel = MultiPatternScanner.FindFirst(image.Slice(from), compiled);

            if (rel < 0) {
                break;
            }

            // FindFirst reports a position within the slice, so from is added back to get a region
            // offset.
            long regionOffset = from + rel;
            results.Add(_region.ToAddress(regionOffset) + (ulong)offset);
            from = (int)regionOffset + 1; // overlapping matches are allowed; advance one byte
        }

        _logger.LogDebug("Pattern matched {Count} times: {Pattern}", results.Count, pattern);

        return results;
    }

    /// <summary>
    /// Resolves the current match as a flow-control instruction of the given type and
    /// reads its target. Leaves the cursor unchanged.
    /// </summary>
    public bool TryReadFlowControlTarget(out ulong target, FlowControl type = FlowControl.Call) {
        // target is 0 on every false return.
        target = 0;

        if (!_scanSuccess) {
            return false;
        }

        // type defaults to Call. Pass another FlowControl, for example UnconditionalBranch, to
        // read a jmp target.
        if (AssemblyUtil.TryGetFlowControlTarget(_currentAddress, type, out target)) {
            _logger.LogDebug("Flow target 0x{Target:X16} read at 0x{Address:X16}.", target, _currentAddress);
            return true;
        }

        _logger.LogWarning("Failed to decode a {Type} target at 0x{Address:X16}.", type, _currentAddress);
        return false;
    }

    /// <summary>
    /// Resolves the current match's call target (<see cref="TryReadFlowControlTarget"/>)
    /// and wraps it as a function delegate. The cursor is untouched.
    /// </summary>
    public bool TryGetFunction<T>(out T function) where T : Delegate {
        function = null!;

        // This always uses the default FlowControl.Call.
        if (!TryReadFlowControlTarget(out ulong target)) {
            return false;
        }

        // Nothing checks that T matches the native signature and calling convention at target. A
        // mismatch corrupts the call when the delegate is invoked.
        function = Marshal.GetDelegateForFunctionPointer<T>((IntPtr)target);
        return true;
    }

    /// <summary>
    /// Resolves the current match as a RIP-relative memory operand and reads its
    /// target address, such as the address loaded by a <c>lea</c> or the variable
    /// referenced by a <c>mov</c> or <c>cmp</c>.
    /// Leaves the cursor unchanged.
    /// </summary>
    public bool TryReadRelativeAddress(out ulong address) {
        address = 0;

        if (!_scanSuccess) {
            return false;
        }

        if (AssemblyUtil.TryGetAddressFromRipRelativeOperand(_currentAddress, out address)) {
            _logger.LogDebug("RIP-relative target 0x{Target:X16} read at 0x{Address:X16}.", address, _currentAddress);
            return true;
        }

        _logger.LogWarning("Failed to decode a RIP-relative operand at 0x{Address:X16}.", _currentAddress);
        return false;
    }

    /// <summary>
    /// Reads the memory displacement of the given operand of the instruction
    /// at the current match.
    /// </summary>
    public bool TryReadDisplacement(out ulong displacement, int operandIndex = 1) {
        // Operand indices are zero-based, so the default 1 is the second operand, for example the
        // memory source of mov reg,[mem].
        displacement = 0;

        if (!_scanSuccess) {
            return false;
        }

        if (AssemblyUtil.TryGetDisplacementFromInstructionMemory(
            _currentAddress, out displacement, operandIndex)) {
            _logger.LogDebug("Displacement 0x{Displacement:X} read at 0x{Address:X16}.",
                displacement, _currentAddress);
            return true;
        }

        _logger.LogWarning("Failed to decode a displacement at 0x{Address:X16}.", _currentAddress);
        return false;
    }

    /// <summary>
    /// Wraps the immediate of the given operand of the current match as a structured site.
    /// </summary>
    public bool TryGetManagedImmediate<T>(out ManagedAssemblyImmediate<T>? site,
        int operand = 0, long constantOffset = 0, string? name = null) where T : unmanaged {
        site = null;

        if (!_scanSuccess) {
            return false;
        }

        try {
            // Constructor failures are logged and turned into a false return. The label is the
            // name, else the last pattern, else the address.
            site = new ManagedAssemblyImmediate<T>((IntPtr)_currentAddress, operand, constantOffset, _logger, DescribeSite(name));
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to wrap the immediate at 0x{Address:X16}.", _currentAddress);
            return false;
        }
    }

    /// <summary>
    /// Wraps the displacement of the given operand of the current match as a structured site.
    /// </summary>
    public bool TryGetManagedDisplacement<T>(out ManagedAssemblyDisplacement<T>? site,
        int operand = 0, long constantOffset = 0, string? name = null) where T : unmanaged {
        site = null;

        if (!_scanSuccess) {
            return false;
        }

        try {
            site = new ManagedAssemblyDisplacement<T>((IntPtr)_currentAddress, operand, constantOffset, _logger, DescribeSite(name));
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to wrap the displacement at 0x{Address:X16}.", _currentAddress);
            return false;
        }
    }

    /// <summary>Wraps, in order, the immediate of each (pattern, operand) pair into one structured aggregate.</summary>
    public bool TryGetMultiManagedImmediate<T>(string[] patterns, int[] operands,
        out ManagedAssemblyMultiValue<T>? site, long constantOffset = 0, string? name = null)
        where T : unmanaged
            => TryGetMulti(patterns, operands, out site, constantOffset, name, immediates: true);

    /// <summary>Wraps, in order, the displacement of each (pattern, operand) pair into one structured aggregate.</summary>
    public bool TryGetMultiManagedDisplacement<T>(string[] patterns, int[] operands,
        out ManagedAssemblyMultiValue<T>? site, long constantOffset = 0, string? name = null)
        where T : unmanaged
            => TryGetMulti(patterns, operands, out site, constantOffset, name, immediates: false);

    /// <summary>
    /// Wraps the immediate of one operand of EVERY match of a pattern (see <see cref="ScanAll"/>)
    /// into one structured aggregate. Fails if there is no match or any match cannot be wrapped.
    /// </summary>
    public bool TryGetMultiFromPattern<T>(string pattern, out ManagedAssemblyMultiValue<T>? site,
        int operand = 0, long constantOffset = 0, string? name = null)
        where T : unmanaged {
        site = null;

        // This uses the default offset 0 and limit 64, so at most 64 matches are wrapped.
        IReadOnlyList<ulong> matches = ScanAll(pattern);

        if (matches.Count == 0) {
            return false;
        }

        // The aggregate takes the pattern as its name, but each part gets name as passed. When
        // that is null, DescribeSite falls back to the address because At clears _lastPattern.
        var aggregate = new ManagedAssemblyMultiValue<T>(name ?? pattern);

        foreach (ulong match in matches) {
            // This moves the cursor. Afterwards it rests on the last match with no pattern label.
            At(match);

            if (!TryGetManagedImmediate(out ManagedAssemblyImmediate<T>? part, operand, constantOffset, name) || part == null) {
                // The aggregate is disposed so a failure returns no partly built aggregate.
                aggregate.Dispose();
                return false;
            }

            aggregate.Add(part);
        }

        site = aggregate;
        return true;
    }

    private bool TryGetMulti<T>(string[] patterns, int[] operands,
        out ManagedAssemblyMultiValue<T>? site, long constantOffset, string? name, bool immediates)
        where T : unmanaged {
        site = null;

        if (patterns == null) {
            throw new ArgumentNullException(nameof(patterns));
        }

        if (operands == null) {
            throw new ArgumentNullException(nameof(operands));
        }

        // A length mismatch is logged and reported as false, while null arrays throw.
        if (patterns.Length != operands.Length) {
            _logger.LogError("{PatternCount} patterns but {OperandCount} operand indices.",
                patterns.Length, operands.Length);

            return false;
        }

        var aggregate = new ManagedAssemblyMultiValue<T>(name);

        for (int i = 0; i < patterns.Length; i++) {
            // Each Scan moves the cursor, so every match replaces the previous one. On success the
            // cursor ends at the last pattern's match.
            Scan(patterns[i]);

            if (!_scanSuccess) {
                _logger.LogError("Multi-scan failed at index {Index} for pattern {Pattern}.", i, patterns[i]);
                aggregate.Dispose();
                return false;
            }

            // Add runs only when wrapping succeeded and rejects a null site, so wrapped is false
            // for either failure.
            bool wrapped = immediates
                ? TryGetManagedImmediate(out ManagedAssemblyImmediate<T>? immediate, operands[i], constantOffset, name)
                    && Add(aggregate, immediate)
                : TryGetManagedDisplacement(out ManagedAssemblyDisplacement<T>? displacement, operands[i], constantOffset, name)
                    && Add(aggregate, displacement);

            if (!wrapped) {
                _logger.LogError("Failed to wrap index {Index} at 0x{Address:X16}.", i, _currentAddress);
                aggregate.Dispose();
                return false;
            }
        }

        site = aggregate;
        return true;
    }

    /// <summary>
    /// A caller-given name wins. The address form appears only after At, or when no pattern was
    /// ever scanned.
    /// </summary>
    private string DescribeSite(string? name)
        => name ?? _lastPattern ?? $"0x{_currentAddress:X16}";

    /// <summary>
    /// It returns false for a null candidate instead of adding it.
    /// </summary>
    internal static bool Add<T>(ManagedAssemblyMultiValue<T> target, IAssemblyValueSite<T>? candidate)
        where T : unmanaged {
        if (candidate == null) {
            return false;
        }

        target.Add(candidate);
        return true;
    }
}
