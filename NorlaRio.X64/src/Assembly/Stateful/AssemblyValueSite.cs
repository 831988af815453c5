using Iced.Intel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.Core.Memory;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NorlaRio.X64.Assembly.Stateful;

/// <summary>
/// Base for one immediate or displacement operand of one instruction. It remembers the value the operand
/// had when it was claimed, holds the overrides placed on it, and rewrites the instruction in place when
/// the effective value changes.
/// </summary>
/// <remarks>
/// <para>
/// The instruction is decoded once, at construction. The decoded form exists to be patched: its
/// immediate operand is changed with Iced's <c>SetImmediate</c> or <c>MemoryDisplacement64</c>, the
/// bytes are re-encoded, and exactly those bytes are written back through <see cref="CodePatch.Write"/>.
/// Every other instruction around the site is left untouched.
/// </para>
/// <para>
/// Owners may stack. Each owner identifies itself with an arbitrary object passed to <see cref="SetOverride"/>.
/// The value currently written to the instruction is the one with the highest priority, ties broken in
/// favour of the most recent. Disposing an override restores whatever it uncovered.
/// </para>
/// <para>
/// Thread-safe: every state change happens under one lock, and <see cref="ValueChanged"/> is raised once
/// for each distinct value the instruction takes.
/// </para>
/// </remarks>
/// <typeparam name="T">A value type that fits an x86-64 immediate: at most 8 bytes, unmanaged.</typeparam>
public abstract class AssemblyValueSite<T> : IAssemblyValueSite<T> where T : unmanaged
{
    /// <summary>Owner of every override placed through <see cref="SetValue"/>.</summary>
    private static readonly object AmbientOwner = new();

    /// <summary>
    /// Guards the override list, the push stack, the sequence counter, the disposed flag and every
    /// write to the instruction.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<AssemblyValueOverride<T>> _overrides = new();
    /// <summary>
    /// Each token here is also the owner of exactly one override in _overrides, so Pop can remove
    /// that override and no other.
    /// </summary>
    private readonly Stack<object> _legacyStack = new();
    private readonly int _instructionLength;
    /// <summary>
    /// Only ever grows. Within one priority, the override with the higher sequence wins.
    /// </summary>
    private long _sequence;
    private bool _disposed;

    protected Instruction Instruction;
    protected readonly ILogger Logger;
    protected readonly long ConstantValueOffset;

    /// <summary>Whether <typeparamref name="T"/> is a signed value type (sbyte, short, int, long, nint).</summary>
    protected static bool IsSigned { get; } = typeof(T) == typeof(sbyte)
        || typeof(T) == typeof(short)
        || typeof(T) == typeof(int)
        || typeof(T) == typeof(long)
        || typeof(T) == typeof(nint);

    protected unsafe AssemblyValueSite(nint instructionAddress, long constantValueOffset = 0,
        ILogger? logger = null, string? description = null)
    {
        if (instructionAddress == 0)
            throw new ArgumentNullException(nameof(instructionAddress));

        // Checked before anything is decoded: ToRaw and FromRaw move a T through a single ulong,
        // so a wider T would run past it.
        if (Unsafe.SizeOf<T>() > sizeof(ulong))
            throw new NotSupportedException($"{typeof(T).Name} is wider than 8 bytes and cannot be an instruction constant.");

        Logger = logger ?? NullLogger.Instance;
        InstructionAddress = instructionAddress;
        ConstantValueOffset = constantValueOffset;

        // Sixteen bytes cover the longest x86-64 instruction, so those bytes at the address must
        // be readable even when the instruction is shorter.
        var reader = new MemoryCodeReader((byte*)instructionAddress, 16);
        // The decoder is given the instruction's own address as IP, so a RIP-relative operand
        // decodes to its absolute target.
        var decoder = Decoder.Create(64, reader, (ulong)instructionAddress);
        Instruction = decoder.Decode();

        if (Instruction.IsInvalid)
            throw new ArgumentException($"No valid instruction could be decoded at 0x{(ulong)instructionAddress:X16}.", nameof(instructionAddress));

        // Every later re-encode is compared against this length. Instruction itself is replaced
        // after each write, but this length never changes.
        _instructionLength = Instruction.Length;
        Description = description ?? $"{Instruction} @ 0x{(ulong)instructionAddress:X16}";
    }

    /// <summary>Reads the pristine value and makes it the site's state. Call at the end of a subclass constructor.</summary>
    protected void Initialise()
    {
        // Subclasses call this last because ReadFromInstruction depends on their own fields.
        // Setting CurrentValue to OriginalValue means a reevaluation with no overrides writes
        // nothing.
        OriginalValue = ReadFromInstruction(in Instruction);
        CurrentValue = OriginalValue;
    }

    /// <inheritdoc />
    public nint InstructionAddress { get; }

    /// <inheritdoc />
    public string Description { get; }

    /// <inheritdoc />
    public T OriginalValue { get; private set; }

    /// <inheritdoc />
    public T CurrentValue { get; private set; }

    /// <inheritdoc />
    public int OverrideCount
    {
        get
        {
            lock (_gate) return _overrides.Count;
        }
    }

    /// <inheritdoc />
    public event Action<T>? ValueChanged;

    /// <inheritdoc />
    public T GetValue() => CurrentValue;

    // ----- owners --------------------------------------------------------------------

    /// <inheritdoc />
    public AssemblyValueOverrideScope SetOverride(object owner, T value, int priority = 0, string? reason = null)
    {
        if (owner is null)
            throw new ArgumentNullException(nameof(owner));

        lock (_gate)
        {
            ThrowIfDisposed();

            // Overrides are keyed by owner and priority together. The same owner at another
            // priority adds a second, separate override.
            AssemblyValueOverride<T>? existing = FindOverride(owner, priority);

            // The existing entry keeps its sequence and reason, so updating a value does not make
            // it the most recent among ties.
            T previous = existing is not null ? existing.Value : default;
            if (existing is not null)
                existing.Value = value;
            else
                _overrides.Add(new AssemblyValueOverride<T>(owner, value, priority, _sequence++, reason));

            try
            {
                Reevaluate();
            }
            catch
            {
                // A refused value leaves the override layer as it was before the call.
                if (existing is not null)
                    existing.Value = previous;
                else
                    _overrides.RemoveAt(_overrides.Count - 1);
                throw;
            }
        }

        // The scope captures the owner and priority, not the override object. Disposing it removes
        // whatever that pair holds at that time. After the site is disposed it removes nothing and
        // returns false.
        return new AssemblyValueOverrideScope(() => ClearOverride(owner, priority));
    }

    /// <inheritdoc />
    public void SetValue(T value)
    {
        lock (_gate)
        {
            // The whole override layer is replaced, pushes included, by this one override. A
            // refused value leaves the layer and the stack as they were before the call.
            AssemblyValueOverride<T>[] overrides = _overrides.ToArray();
            object[] stack = _legacyStack.ToArray();
            _overrides.Clear();
            _legacyStack.Clear();
            try
            {
                SetOverride(AmbientOwner, value, reason: "SetValue");
            }
            catch
            {
                _overrides.AddRange(overrides);
                for (int i = stack.Length - 1; i >= 0; i--)
                    _legacyStack.Push(stack[i]);
                throw;
            }
        }
    }

    /// <inheritdoc />
    public bool ClearOverrides(object owner)
    {
        if (owner is null)
            throw new ArgumentNullException(nameof(owner));

        lock (_gate)
        {
            // After disposal this returns false instead of throwing, so a scope released during
            // teardown stays harmless.
            if (_disposed)
                return false;

            // Owners are compared by reference, so two equal but distinct strings count as
            // different owners.
            int removed = _overrides.RemoveAll(o => o.Owner == owner);
            if (removed == 0)
                return false;

            Reevaluate();
            return true;
        }
    }

    private bool ClearOverride(object owner, int priority)
    {
        lock (_gate)
        {
            if (_disposed)
                return false;

            int removed = _overrides.RemoveAll(o => o.Owner == owner && o.Priority == priority);
            if (removed == 0)
                return false;

            Reevaluate();
            return true;
        }
    }

    /// <inheritdoc />
    public void RestoreOriginal()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            // Every owner's overrides and pushes are dropped. Scopes disposed later find nothing
            // to remove and return false.
            _overrides.Clear();
            _legacyStack.Clear();
            Reevaluate();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<string> DescribeOverrides()
    {
        lock (_gate)
        {
            if (_overrides.Count == 0)
                return Array.Empty<string>();

            // The sort works on a copy so that _overrides keeps its insertion order. Ascending
            // order reversed puts the winner first.
            var ordered = new List<AssemblyValueOverride<T>>(_overrides);
            ordered.Sort(CompareByEffectiveness);
            ordered.Reverse();

            var lines = new List<string>(ordered.Count);

            foreach (AssemblyValueOverride<T> o in ordered)
                lines.Add(o.ToString());

            return lines;
        }
    }

    private AssemblyValueOverride<T>? FindOverride(object owner, int priority)
    {
        foreach (AssemblyValueOverride<T> o in _overrides)
            if (o.Owner == owner && o.Priority == priority)
                return o;

        return null;
    }

    private static int CompareByEffectiveness(AssemblyValueOverride<T> left, AssemblyValueOverride<T> right)
    {
        // Priority decides first. Because sequences are unique within a site, two overrides never
        // compare equal.
        int byPriority = left.Priority.CompareTo(right.Priority);
        return byPriority != 0 ? byPriority : left.Sequence.CompareTo(right.Sequence);
    }

    /// <summary>
    /// Picks the winning override — highest priority, most recent on a tie — writes it to the
    /// instruction when it differs from what is already encoded, and raises <see cref="ValueChanged"/>.
    /// </summary>
    /// <remarks>Must be called with <see cref="_gate"/> held.</remarks>
    private void Reevaluate()
    {
        // With no overrides left, the target falls back to the pristine value. This is how
        // releasing the last claim restores the original bytes.
        T target = OriginalValue;

        if (_overrides.Count > 0)
        {
            AssemblyValueOverride<T> best = _overrides[0];

            for (int i = 1; i < _overrides.Count; i++)
                if (CompareByEffectiveness(_overrides[i], best) > 0)
                    best = _overrides[i];

            target = best.Value;
        }

        // When the winner's value equals what is already encoded, nothing is written and no event
        // is raised. For example, two owners asking for the same value produce one write.
        if (EqualityComparer<T>.Default.Equals(target, CurrentValue))
            return;

        // The write comes first: if encoding throws, CurrentValue and the event still describe the
        // bytes actually in memory.
        WriteValue(target);
        CurrentValue = target;
        // Raised while _gate is still held.
        ValueChanged?.Invoke(target);
    }

    // ----- legacy push / pop ---------------------------------------------------------

    /// <inheritdoc />
    public void Push(T value)
    {
        lock (_gate)
        {
            ThrowIfDisposed();

            // A fresh token per push can never match a SetOverride owner, and two pushes are never
            // merged. At priority 0 a push beats older priority-0 overrides by recency and loses
            // to any higher priority.
            var token = new object();
            _legacyStack.Push(token);
            _overrides.Add(new AssemblyValueOverride<T>(token, value, 0, _sequence++, "Push"));
            try
            {
                Reevaluate();
            }
            catch
            {
                // A refused value leaves the override layer and the stack as they were before the call.
                _legacyStack.Pop();
                _overrides.RemoveAt(_overrides.Count - 1);
                throw;
            }
        }
    }

    /// <inheritdoc />
    public T Pop()
    {
        lock (_gate)
        {
            ThrowIfDisposed();

            if (_legacyStack.Count == 0)
            {
                // Unbalanced cleanup must never leave the binary half-patched, so an empty
                // stack is a logged no-op rather than an exception thrown through teardown.
                Logger.LogDebug("Pop on [{Description}] with an empty stack; value stays [{CurrentValue}].",
                    Description, CurrentValue);
                return CurrentValue;
            }

            // This removes the most recent push whether or not it is the current winner. The value
            // returned is the new effective value, not the popped one.
            object token = _legacyStack.Pop();
            _overrides.RemoveAll(o => o.Owner == token);
            Reevaluate();
            return CurrentValue;
        }
    }

    void IAssemblyValueSite.Pop() => Pop();

    // ----- encoding ------------------------------------------------------------------

    /// <summary>
    /// Re-encodes <c>this.Instruction</c> with <paramref name="value"/> and writes the bytes in place.
    /// </summary>
    /// <remarks>
    /// The replacement must encode to the same length as the original instruction. Anything else would
    /// either leave stale bytes behind or overwrite the instruction that follows, and both are reported
    /// as the corruption they are rather than patched through.
    /// </remarks>
    private void WriteValue(T value)
    {
        // The copy is patched, and Instruction is only replaced once the bytes are written, so a
        // failed encode leaves the decoded state matching memory.
        Instruction patched = Instruction;
        WriteToInstruction(ref patched, value);

        var writer = new BufferCodeWriter();
        var encoder = Encoder.Create(64, writer);

        // Encoding at the same address keeps RIP-relative targets relative to the same place.
        if (!encoder.TryEncode(in patched, (ulong)InstructionAddress, out uint encodedLength, out string? error))
            throw new InvalidOperationException(
                $"Failed to encode [{patched}] for [{Description}]: {error}");

        if ((int)encodedLength != _instructionLength)
            throw new InvalidOperationException(
                $"Setting {Description} to {value} re-encodes to {encodedLength} bytes but the original " +
                $"instruction is {_instructionLength}. Writing it would overwrite the following instruction. " +
                $"Pick a value that fits the original encoding, or use an inline hook if the site needs a wider constant.");

        CodePatch.Write((ulong)InstructionAddress, writer.AsSpan());
        Instruction = patched;

        Logger.LogDebug("{Description} set to {Value}.", Description, value);
    }

    /// <summary>Reads the constant from the decoded instruction.</summary>
    protected abstract T ReadFromInstruction(in Instruction instruction);

    /// <summary>Sets the constant on the decoded copy; <see cref="WriteValue"/> re-encodes it.</summary>
    protected abstract void WriteToInstruction(ref Instruction instruction, T value);

    /// <summary>
    /// The value's bits, zero-extended to 64 bits. A negative <c>int</c> therefore arrives here as its
    /// <c>uint</c> reinterpretation.
    /// </summary>
    protected static ulong ToRaw(T value)
    {
        // The upper bytes stay zero: an int -1 becomes 0x00000000FFFFFFFF.
        ulong raw = 0;
        Unsafe.WriteUnaligned(ref Unsafe.As<ulong, byte>(ref raw), value);
        return raw;
    }

    /// <summary>
    /// Takes the low sizeof(T) bytes of raw.
    /// </summary>
    protected static T FromRaw(ulong raw) => Unsafe.ReadUnaligned<T>(ref Unsafe.As<ulong, byte>(ref raw));

    /// <summary>
    /// The value as a logical quantity for arithmetic and range checks: sign-extended to 64 bits for
    /// the signed types, zero-extended for the unsigned ones. <see cref="ToRaw"/> is what goes on the
    /// wire; this is what the constant means.
    /// </summary>
    protected static long ToLogical(T value)
    {
        ulong raw = ToRaw(value);

        // For example, a short -2 has raw bits 0xFFFE. A signed T yields -2, while a ushort with
        // the same bits yields 65534.
        return Unsafe.SizeOf<T>() switch
        {
            1 => IsSigned ? (sbyte)raw : (long)(byte)raw,
            2 => IsSigned ? (short)raw : (long)(ushort)raw,
            4 => IsSigned ? (int)raw : (long)(uint)raw,
            _ => (long)raw,
        };
    }

    /// <summary>
    /// Rejects a value the operand cannot encode before any byte is written. Iced would otherwise mask
    /// or clip it, so out-of-range input would silently patch a different address. A 64-bit operand
    /// holds any <typeparamref name="T"/>, so it is never checked.
    /// </summary>
    protected void EnsureFits(long value, int bits, string what, bool signExtended = false)
    {
        // A 64-bit field holds any value of a type of at most eight bytes.
        if (bits >= 64)
            return;

        // The range follows the signedness of T. For 8 bits, a signed T allows -128..127 and an
        // unsigned T allows 0..255 in a plain field, but only 0..127 in a field the CPU sign-extends.
        long minimum = IsSigned ? -(1L << (bits - 1)) : 0;
        long maximum = IsSigned || signExtended ? (1L << (bits - 1)) - 1 : bits == 64 ? long.MaxValue : (1L << bits) - 1;

        if (value < minimum || value > maximum)
            throw new ArgumentOutOfRangeException(nameof(value), value,
                $"{Description}: {value} does not fit the {bits}-bit {what} (allowed {minimum}..{maximum}).");
    }

    /// <summary>Receives the bytes Iced encodes, exactly as far as the instruction is long.</summary>
    private sealed class BufferCodeWriter : CodeWriter
    {
        /// <summary>
        /// Sized to the same 16-byte window the constructor decodes from.
        /// </summary>
        private readonly byte[] _buffer = new byte[16];
        private int _length;

        public override void WriteByte(byte value)
        {
            if (_length >= _buffer.Length)
                throw new InvalidOperationException("Encoded instruction exceeded the 15-byte x86-64 maximum.");

            _buffer[_length++] = value;
        }

        public ReadOnlySpan<byte> AsSpan() => new(_buffer, 0, _length);
    }

    // ----- disposal -----------------------------------------------------------------

    /// <summary>
    /// Restores the instruction to the value it had before any owner touched it and unsubscribes all
    /// handlers.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            // Restoring is attempted inside the try so that a failed write still marks the site
            // disposed and drops its handlers.
            try
            {
                _overrides.Clear();
                _legacyStack.Clear();
                // Handlers still attached see the restoring value here, before ValueChanged is
                // cleared.
                Reevaluate();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to restore {Description} during dispose.", Description);
            }

            _disposed = true;
            ValueChanged = null;
        }

        GC.SuppressFinalize(this);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(Description);
    }

    public override string ToString() => $"{Description} = {CurrentValue} (original {OriginalValue}, {OverrideCount} overrides)";
}
