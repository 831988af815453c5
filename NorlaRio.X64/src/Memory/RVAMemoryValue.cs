using System;
using NorlaRio.X64.Assembly.Stateful;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Platform;
using System.Runtime.CompilerServices;

namespace NorlaRio.X64.Memory;

/// <summary>
/// An accessor for a value whose address is module base + RVA, where the
/// RVA is read from an operand site. <see cref="Address"/> is resolved
/// once at construction, or on every call when the accessor is live.
/// </summary>
/// <typeparam name="T">The unmanaged type to read and write.</typeparam>
/// <remarks>
/// Reads and writes go directly to the current target address on every
/// access, without tracking the original value or keeping a cache.
/// </remarks>
public sealed class RVAMemoryValue<T> where T : unmanaged {
    private readonly Func<ulong> _resolve;
    private readonly ulong _snapshot;
    private readonly bool _live;

    /// <summary>
    /// Binds the value to an operand site holding its RVA and to a base
    /// address that the RVA is added to.
    /// </summary>
    /// <param name="live">
    /// True to re-resolve the address on every call instead of using the
    /// address resolved at construction.
    /// </param>
    /// <typeparam name="TRva">The operand's own width (a displacement or an absolute immediate).</typeparam>
    public static RVAMemoryValue<T> From<TRva>(IAssemblyValueSite<TRva> site, ulong baseAddress, bool live = false)
        where TRva : unmanaged {
            if (site == null) {
                throw new ArgumentNullException(nameof(site));
            }

            // The lambda keeps site and baseAddress, so a live accessor sees any later change to
            // the operand. Example: base 0x140000000 plus RVA 0x2A10 resolves to 0x140002A10.
            return new RVAMemoryValue<T>(() => baseAddress + ToUnsigned(site.GetValue()), live);
        }

    /// <summary>
    /// Wraps an already-resolved address (for variables resolved through
    /// a pointer chain rather than an RVA). The address is fixed.
    /// </summary>
    public static RVAMemoryValue<T> FromAddress(ulong address) {
        if (address == 0UL) {
            throw new ArgumentOutOfRangeException(nameof(address));
        }

        return new RVAMemoryValue<T>(() => address, false);
    }

    private RVAMemoryValue(Func<ulong> resolve, bool live) {
        _resolve = resolve;
        _live = live;
        // This resolves once even when live, so a site that reads zero fails here. Later live
        // re-resolutions are not checked for zero.
        _snapshot = resolve();

        if (_snapshot == 0UL) {
            throw new InvalidOperationException(
                "The resolved address is zero; the RVA site probably did not resolve.");
        }
    }

    /// <summary>
    /// Gets the address of the value (re-resolved on every call when live,
    /// otherwise the address resolved at construction).
    /// </summary>
    public ulong Address => _live ? _resolve() : _snapshot;

    /// <summary>
    /// Gets or sets the value, straight through on every access.
    /// </summary>
    public unsafe T Value {
        // This reads and writes the address directly, with no mapping check. TryWrite instead
        // sends the bytes through CodePatch.Write.
        get => *(T*)Address;
        set => *(T*)Address = value;
    }

    /// <summary>
    /// Reads the value, reporting a fault instead of propagating an
    /// access violation.
    /// </summary>
    public unsafe bool TryRead(out T value) {
        try {
            ulong address = Address;
            // An access violation cannot be caught, so the mapping table is asked first: an
            // unmapped range throws here, and a page without read access reports false.
            foreach (var region in MemoryProtectionScope.CaptureRegions((IntPtr)(long)address, sizeof(T))) {
                MemoryProtection protection = PlatformInfo.IsWindows
                    ? MemoryProtectionConverter.FromWin32(region.NativeProtection)
                    : MemoryProtectionConverter.FromPosix((int)region.NativeProtection);
                if ((protection & (MemoryProtection.Read | MemoryProtection.WriteCopy)) == 0 || (protection & MemoryProtection.Guard) != 0) {
                    value = default;
                    return false;
                }
            }

            value = *(T*)address;
            return true;
        } catch (Exception) {
            value = default;
            return false;
        }
    }

    /// <summary>
    /// Writes the value straight through (never dirty-tracked),
    /// reporting a fault instead of propagating it.
    /// </summary>
    public unsafe bool TryWrite(T value) {
        try {
            // The span covers exactly sizeof(T) bytes, for example 4 for int.
            ReadOnlySpan<byte> image = new(&value, Unsafe.SizeOf<T>());
            CodePatch.Write(Address, image);
            return true;
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>Zero-extends a small unmanaged value into a 64-bit value without a cast syntax.</summary>
    /// <typeparam name="TRva">The unmanaged type being read from the module reference site.</typeparam>
    /// <param name="value">The decoded module-relative displacement or immediate.</param>
    /// <returns>The value represented as a <see cref="ulong"/>.</returns>
    private static ulong ToUnsigned<TRva>(TRva value) where TRva : unmanaged {
        ulong result = 0;
        // This writes the TRva bytes into the low end of result (x64 is little-endian) and leaves
        // the rest zero. Values are zero-extended, never sign-extended: an int of -16 becomes
        // 0xFFFFFFF0.
        Unsafe.WriteUnaligned(ref Unsafe.As<ulong, byte>(ref result), value);
        return Unsafe.SizeOf<TRva>() switch {
            1 => result & 0xFF,
            2 => result & 0xFFFF,
            4 => result & 0xFFFF_FFFF,
            _ => result
        };
    }

    /// <summary>Returns a diagnostic string showing the resolved address and expected value type.</summary>
    public override string ToString() => $"0x{Address:X16} -> {typeof(T).Name}";
}
