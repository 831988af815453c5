using System.Collections.Generic;

namespace NorlaRio.Core.Memory.Managed;

/// <summary>
/// A generic managed value with temporal state (override/rollback) support.
/// Wraps a single value of type T and tracks history via a Stack.
/// </summary>
/// <typeparam name="T">The value type.</typeparam>
public class ManagedValue<T> where T : struct
{
    /// <summary>
    /// Gets the current value.
    /// </summary>
    public T Value
    {
        get
        {
            if (_stack.Count > 0)
            {
                return _stack.Peek();
            }

            return _originalValue;
        }
    }

    /// <summary>
    /// The bottom is the base and the top is the current value. Every public method leaves at least
    /// one entry.
    /// </summary>
    private readonly Stack<T> _stack = new();
    private readonly T _originalValue;

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedValue{T}"/> class.
    /// </summary>
    /// <param name="initialValue">The initial value.</param>
    public ManagedValue(T initialValue = default)
    {
        // Kept apart from the stack, so ResetToOriginal returns here even after SetBase or
        // SetValue has replaced the base.
        _originalValue = initialValue;
        _stack.Push(initialValue);
    }

    /// <summary>
    /// Gets the current value (convenience method).
    /// </summary>
    public T GetValue() => Value;

    /// <summary>
    /// Sets the value by replacing the current top of the stack, without saving previous value in history.
    /// </summary>
    /// <param name="value">The new value.</param>
    public void SetValue(T value)
    {
        if (_stack.Count > 0)
        {
            _stack.Pop();
        }

        _stack.Push(value);
    }

    /// <summary>
    /// Pushes a new temporary (override) value onto the stack, saving the current value in the history.
    /// </summary>
    /// <param name="value">The new temporary value.</param>
    public void Push(T value)
    {
        _stack.Push(value);
    }

    /// <summary>
    /// Pops the current value from the stack, restoring the previous historical value.
    /// </summary>
    /// <returns>The restored value.</returns>
    public T Pop()
    {
        // The base is never popped. Popping a base-only stack just returns it.
        if (_stack.Count > 1)
        {
            _stack.Pop();
        }

        return Value;
    }

    /// <summary>
    /// Sets a new base value, keeping all override steps above it so that the current rollback chain remains
    /// valid but the base is updated to the new version.
    /// </summary>
    /// <param name="value">The new persistent base value.</param>
    public void SetBase(T value)
    {
        // ToArray lists top first. For example, [O2, O1, B] means indexes 1..0 push O1 and then O2
        // onto the new base.
        T[] items = _stack.ToArray();

        _stack.Clear();
        _stack.Push(value);

        // Re-push historical entries (excluding the old base)
        // Since items is ordered from top (current) to bottom (base),
        // reversed (base first) means pushing items in reverse order from length-2 down to 0.
        for (int i = items.Length - 2; i >= 0; i--)
        {
            _stack.Push(items[i]);
        }
    }

    /// <summary>
    /// Gets the base (bottom) value without modifying the stack.
    /// </summary>
    public T GetBase()
    {
        T[] items = _stack.ToArray();

        if (items.Length == 0)
        {
            return _originalValue;
        }

        // The last element is the bottom of the stack, which is the base.
        return items[items.Length - 1];
    }

    /// <summary>
    /// Clears all temporal overrides, leaving only the current persistent value.
    /// </summary>
    public void ClearOverrides()
    {
        while (_stack.Count > 1)
        {
            _stack.Pop();
        }
    }

    /// <summary>
    /// Resets the value completely back to the original value set at creation time.
    /// </summary>
    public void ResetToOriginal()
    {
        _stack.Clear();
        _stack.Push(_originalValue);
    }

    /// <summary>
    /// Gets the current depth of modifications (history length).
    /// </summary>
    public int StackDepth => _stack.Count;

    /// <summary>
    /// Returns the string representation of the current value.
    /// </summary>
    public override string ToString()
    {
        return $"ManagedValue<{typeof(T).Name}>({Value})";
    }

    /// <summary>
    /// Implicit conversion from ManagedValue to its underlying type.
    /// </summary>
    public static implicit operator T(ManagedValue<T> mv) => mv.Value;
}
