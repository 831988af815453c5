using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.Core.Memory;
using NorlaRio.X64.Assembly;

namespace NorlaRio.X64.Hooks;

/// <summary>
/// Retargets an existing unconditional x64 jump by rewriting its target.
/// </summary>
/// <remarks>
/// <para>
/// This patch is intended for correction hooks built from existing jumps. A near jump at
/// <see cref="JmpAddress"/> can be changed from target A to detour B by rewriting only its four-byte
/// RIP-relative displacement. The prior target can then be called as an original-code trampoline.
/// </para>
/// <para>
/// RIP-indirect jumps (<c>FF 25</c>) are also supported; in that form only the eight-byte pointer
/// slot is rewritten, preserving the instruction at <see cref="JmpAddress"/>.
/// </para>
/// </remarks>
public sealed partial class X64JmpTargetPatch : IDisposable
{
    public enum JmpEncoding
    {
        NearRelative,
        ShortRelative,
        IndirectAbsolute,
    }

    private const int NearJumpSize = 5;
    private const int ShortJumpSize = 2;

    private readonly ILogger _logger;
    private readonly ulong _jumpAddress;
    private readonly JmpEncoding _encoding;
    private readonly ulong _pointerSlot;   // valid only for IndirectAbsolute
    private ulong _snapshotAddress;
    private bool _applied;
    private bool _disposed;
    private byte[] _originalBytes = Array.Empty<byte>();

    /// <summary>
    /// Initializes a re-targetable view of the unconditional jump at <paramref name="jumpAddress"/>
    /// and resolves its current target.
    /// </summary>
    public X64JmpTargetPatch(ulong jumpAddress, ILogger? logger = null)
    {
        if (jumpAddress == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(jumpAddress));
        }

        _logger = logger ?? NullLogger.Instance;
        _jumpAddress = jumpAddress;
        _encoding = DetectEncoding(jumpAddress);

        // The slot stays 0 for direct encodings. An indirect jump whose RIP-relative slot cannot
        // be resolved is rejected here.
        if (_encoding == JmpEncoding.IndirectAbsolute
            && !AssemblyUtil.TryGetAddressFromRipRelativeOperand(jumpAddress, out _pointerSlot))
        {
            throw new ArgumentException(
                $"Could not resolve the pointer slot used by the jump at 0x{jumpAddress:X16}.",
                nameof(jumpAddress));
        }

        // The target is read here, before any write, so it stays the pre-detour destination that
        // the trampoline calls.
        OriginalTarget = ReadCurrentTarget();
    }

    /// <summary>Gets the address of the re-targetable jump instruction (or its promoted replacement after patching).</summary>
    public ulong JmpAddress => _jumpAddress;

    /// <summary>Gets the target the jump resolved to when this patch was created.</summary>
    public ulong OriginalTarget { get; }

    /// <summary>Gets the address an original-code trampoline should call — identical to <see cref="OriginalTarget"/>.</summary>
    public ulong TrampolineAddress => OriginalTarget;

    /// <summary>Gets whether this jump currently branches to the configured detour.</summary>
    public bool IsApplied => _applied;

    /// <summary>Gets the encoding of the jump instruction patched in place.</summary>
    public JmpEncoding Encoding => _encoding;

    /// <summary>
    /// Gets the address of the 8-byte pointer slot that the jump dereferences,
    /// or <c>0</c> for direct jump encodings (<see cref="JmpEncoding.NearRelative"/> and <see cref="JmpEncoding.ShortRelative"/>).
    /// </summary>
    public ulong PointerSlotAddress => _pointerSlot;

    /// <summary>
    /// Redirects the jump to <paramref name="newTarget"/>.
    /// The original code remains reachable through <see cref="TrampolineAddress"/>.
    /// </summary>
    public void Apply(ulong newTarget)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(X64JmpTargetPatch));
        }

        // The snapshot is taken only on the first Apply. Later calls therefore keep the true
        // original bytes rather than capturing an earlier detour.
        if (_originalBytes.Length == 0)
        {
            SnapshotOriginal();
        }

        switch (_encoding)
        {
            case JmpEncoding.NearRelative:
                CodePatch.Write(_jumpAddress, BuildNearJump(newTarget));
                break;

            case JmpEncoding.ShortRelative:
                WriteShortOrPromote(newTarget);
                break;

            case JmpEncoding.IndirectAbsolute:
                // Only the pointer slot changes, so the FF 25 instruction itself is left
                // untouched.
                CodePatch.Write(_pointerSlot, BitConverter.GetBytes(newTarget));
                break;

            default:
                throw new InvalidOperationException("Unknown x64 jump encoding.");
        }

        _applied = true;
        _logger.LogDebug(
            "Retargeted x64 jump at 0x{Address:X16} to 0x{Target:X16}.",
            _jumpAddress,
            newTarget);
    }

    /// <summary>Restores the original jump bytes and target.</summary>
    public void Undo()
    {
        if (!_applied || _originalBytes.Length == 0)
        {
            return;
        }

        // For indirect jumps this writes back to the pointer slot rather than to the instruction
        // address.
        CodePatch.Write(_snapshotAddress, _originalBytes);
        _applied = false;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Undo returns early when nothing is applied, so disposing an unapplied patch writes no
        // memory.
        Undo();
        _disposed = true;
    }

    private static unsafe JmpEncoding DetectEncoding(ulong address)
    {
        // The address must point at readable code, because opcode bytes are read directly.
        byte* bytes = (byte*)address;
        if (bytes[0] == 0xE9)
        {
            return JmpEncoding.NearRelative;
        }

        if (bytes[0] == 0xEB)
        {
            return JmpEncoding.ShortRelative;
        }

        if (bytes[0] == 0xFF && bytes[1] == 0x25)
        {
            return JmpEncoding.IndirectAbsolute;
        }

        // Try the decoder before giving an unsupported-encoding error.
        if (!AssemblyUtil.TryDecode(address, out var instruction)
            || instruction.FlowControl is not (Iced.Intel.FlowControl.UnconditionalBranch
                or Iced.Intel.FlowControl.IndirectBranch))
        {
            throw new ArgumentException(
                $"The instruction at 0x{address:X16} is not a supported unconditional x64 jump.",
                nameof(address));
        }

        // The instruction is an unconditional branch, but none of the three patchable encodings.
        throw new ArgumentException(
            $"The jump at 0x{address:X16} uses an unsupported encoding ({instruction.Code}).",
            nameof(address));
    }

    private unsafe ulong ReadCurrentTarget()
    {
        byte* bytes = (byte*)_jumpAddress;
        // The displacement is sign-extended before the unsigned add, so backward jumps wrap to the
        // right address. For example, E9 with -0x10 at 0x1000 gives 0x1000 + 5 - 0x10 = 0xFF5. EB
        // 0x10 at 0x2000 gives 0x2012.
        return _encoding switch
        {
            JmpEncoding.NearRelative =>
                _jumpAddress + NearJumpSize + (ulong)(*(int*)(bytes + 1)),

            JmpEncoding.ShortRelative =>
                _jumpAddress + ShortJumpSize + (ulong)(*(sbyte*)(bytes + 1)),

            JmpEncoding.IndirectAbsolute =>
                (ulong)(*(long*)_pointerSlot),

            _ => throw new InvalidOperationException(),
        };
    }

    private void SnapshotOriginal()
    {
        _snapshotAddress = _encoding == JmpEncoding.IndirectAbsolute ? _pointerSlot : _jumpAddress;
        // A short jump snapshots five bytes, not two, because promotion may overwrite the three
        // padding bytes too. Undo then has to restore all of them.
        int size = _encoding switch
        {
            JmpEncoding.ShortRelative => NearJumpSize,
            JmpEncoding.IndirectAbsolute => sizeof(ulong),
            _ => NearJumpSize,
        };

        _originalBytes = new byte[size];
        Marshal.Copy((IntPtr)(long)_snapshotAddress, _originalBytes, 0, size);
    }

    private void WriteShortOrPromote(ulong target)
    {
        // Displacement is measured from the end of the two-byte instruction. For example, a jump
        // at 0x2000 aiming at 0x2082 gives 0x2082 - 0x2002 = 128, one past sbyte.MaxValue, so the
        // jump must be promoted.
        long displacement = (long)target - ((long)_jumpAddress + ShortJumpSize);
        if (displacement is >= sbyte.MinValue and <= sbyte.MaxValue)
        {
            byte[] patched = { 0xEB, unchecked((byte)displacement) };
            CodePatch.Write(_jumpAddress, patched);
            return;
        }

        // A near jump needs five bytes, so the three bytes after the short jump must be INT3 or
        // NOP padding before they can be overwritten. They are read from the snapshot, as an
        // earlier promotion has overwritten them in place.
        for (int i = 0; i < NearJumpSize - ShortJumpSize; i++)
        {
            if (_originalBytes[ShortJumpSize + i] is not (0xCC or 0x90))
            {
                throw new InvalidOperationException(
                    $"Cannot promote the short jump at 0x{_jumpAddress:X16}: " +
                    "the following bytes are not INT3/NOP padding.");
            }
        }

        CodePatch.Write(_jumpAddress, BuildNearJump(target));
    }
}
