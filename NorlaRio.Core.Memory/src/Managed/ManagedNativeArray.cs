using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NorlaRio.Core.Memory.Managed;

/// <summary>
/// Provides a managed wrapper for a native (unmanaged) array with multi-level temporal memory state support.
/// Supports overriding, rolling back, and permanent setting of versions in memory efficient stack-based configs.
/// </summary>
/// <typeparam name="T">The unmanaged type of elements in the array.</typeparam>
public class ManagedNativeArray<T> : IDisposable where T : unmanaged
{
    /// <summary>
    /// The memory is never allocated or freed here. It must stay valid until Dispose, which writes
    /// the original values back.
    /// </summary>
    protected readonly unsafe T* _baseAddress;
    public readonly int Length;

    private readonly Dictionary<int, Stack<T>> _overrides;
    /// <summary>
    /// Holds the value each index had when first tracked. Only ResetToOriginal reads it.
    /// </summary>
    private readonly Dictionary<int, T> _originalValues;

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedNativeArray{T}"/> class.
    /// </summary>
    /// <param name="baseAddress">The starting pointer address in memory.</param>
    /// <param name="length">The length of the array in elements.</param>
    public unsafe ManagedNativeArray(void* baseAddress, int length)
    {
        _baseAddress = (T*)baseAddress;
        Length = length;
        _overrides = new Dictionary<int, Stack<T>>();
        _originalValues = new Dictionary<int, T>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedNativeArray{T}"/> class using an IntPtr address.
    /// </summary>
    public unsafe ManagedNativeArray(nint baseAddress, int length)
        : this((void*)baseAddress, length)
    {
    }

    /// <summary>
    /// Ensures that the current value at the given index is stored as original value in tracking.
    /// </summary>
    /// <param name="index">The index of the element.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected unsafe void EnsureTracked(int index)
    {
        if (!_originalValues.ContainsKey(index))
        {
            // Captured from memory on the first write through this wrapper. The same value starts
            // the stack as its base.
            _originalValues[index] = _baseAddress[index];
            _overrides[index] = new Stack<T>();
            _overrides[index].Push(_baseAddress[index]);
        }
    }

    /// <summary>
    /// Gets the current value at the specified index.
    /// </summary>
    /// <param name="index">The index of the element to read.</param>
    /// <returns>The current value.</returns>
    public unsafe T GetValue(int index)
    {
        if (index < 0 || index >= Length)
        {
            return default;
        }

        // This reads memory, not the stack top, so it also reflects writes made through AsSpan or
        // from outside.
        return _baseAddress[index];
    }

    /// <summary>
    /// Overwrites the current value at the specified index.
    /// </summary>
    /// <param name="index">The index of the element to set.</param>
    /// <param name="value">The new value.</param>
    public unsafe void SetValue(int index, T value)
    {
        if (index < 0 || index >= Length)
        {
            return;
        }

        // With no override active, SetValue replaces the base, which ClearOverrides then keeps.
        // With an override active, only that override changes.
        EnsureTracked(index);

        Stack<T> stack = _overrides[index];
        if (stack.Count > 0)
        {
            stack.Pop();
        }

        stack.Push(value);
        _baseAddress[index] = value;
    }

    /// <summary>
    /// Pushes a new temporary (override) value onto the stack at the given index.
    /// The current value is saved in the stack history for later rollback.
    /// </summary>
    /// <param name="index">The index of the element.</param>
    /// <param name="value">The new temporary value.</param>
    public unsafe void Push(int index, T value)
    {
        if (index < 0 || index >= Length)
        {
            return;
        }

        EnsureTracked(index);
        _overrides[index].Push(value);
        _baseAddress[index] = value;
    }

    /// <summary>
    /// Pops the current value at the given index and restores the previous historical value.
    /// </summary>
    /// <param name="index">The index of the element.</param>
    /// <returns>The restored value.</returns>
    public unsafe T Pop(int index)
    {
        if (index < 0 || index >= Length)
        {
            return default;
        }

        // The base is never popped. An untracked or base-only index returns the live memory value.
        if (_overrides.TryGetValue(index, out Stack<T>? stack) && stack.Count > 1)
        {
            stack.Pop();  // Remove current override
            T prevValue = stack.Peek();
            _baseAddress[index] = prevValue;
            return prevValue;
        }

        return _baseAddress[index];
    }

    /// <summary>
    /// Sets a new persistent base value at the specified index.
    /// Keeps the override history on top of the new base; memory is written directly only
    /// when no override is active.
    /// </summary>
    /// <param name="index">The index of the element.</param>
    /// <param name="value">The new persistent base value.</param>
    public unsafe void SetBase(int index, T value)
    {
        if (index < 0 || index >= Length)
        {
            return;
        }

        EnsureTracked(index);

        // Update the dictionary stack to reflect the new root
        Stack<T> stack = _overrides[index];
        // ToArray lists top first, so items[Length - 1] is the old base being replaced.
        T[] items = stack.ToArray();

        stack.Clear();
        stack.Push(value);

        // Re-push historical entries (excluding the old base)
        for (int i = items.Length - 2; i >= 0; i--)
        {
            stack.Push(items[i]);
        }

        // If it was just the base, directly overwrite the memory
        if (items.Length == 1)
        {
            // With overrides active, memory keeps showing the top override. The new base reaches
            // memory only after ClearOverrides or after popping back down to it.
            _baseAddress[index] = value;
        }
    }

    /// <summary>
    /// Clears all temporal overrides, leaving only the current persistent base values.
    /// </summary>
    public unsafe void ClearOverrides()
    {
        foreach (KeyValuePair<int, Stack<T>> kvp in _overrides)
        {
            Stack<T> stack = kvp.Value;
            if (stack.Count > 1)
            {
                while (stack.Count > 1)
                {
                    stack.Pop();
                }

                // Only indexes that had overrides are written. Base-only indexes keep any outside
                // changes.
                _baseAddress[kvp.Key] = stack.Peek();
            }
        }
    }

    /// <summary>
    /// Completely resets memory back to the original values captured when each element was first tracked.
    /// </summary>
    public unsafe void ResetToOriginal()
    {
        // Restore all memory values back to what they were originally captured
        foreach (KeyValuePair<int, T> kvp in _originalValues)
        {
            // This also discards values set through SetValue and SetBase. Tracking is cleared, so
            // the next write captures a new original.
            _baseAddress[kvp.Key] = kvp.Value;
        }

        _overrides.Clear();
        _originalValues.Clear();
    }

    /// <summary>
    /// Restores the original values, clears tracking and suppresses finalization.
    /// </summary>
    public void Dispose()
    {
        ResetToOriginal();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Gets the starting base address pointer of this managed array.
    /// </summary>
    /// <returns>A NativePointer{T} representing the base memory region.</returns>
    public unsafe NativePointer<T> GetBaseAddress()
    {
        return (NativePointer<T>)_baseAddress;
    }

    /// <summary>
    /// Returns a Span representing the actual underlying contiguous block in memory.
    /// Note: Modifying values inside the span will bypass the versioning tracking system.
    /// </summary>
    /// <returns>A Span of T representing the underlying block.</returns>
    public unsafe Span<T> AsSpan()
    {
        return new Span<T>(_baseAddress, Length);
    }
}
