using System.Collections.Generic;

namespace NorlaRio.Core.Memory.Managed;

/// <summary>
/// A generic managed dictionary with temporal state (override/rollback) support.
/// Wraps a Dictionary where each key maps to a stack for history tracking.
/// </summary>
/// <typeparam name="TKey">The key type.</typeparam>
/// <typeparam name="TValue">The value type.</typeparam>
public class ManagedDictionary<TKey, TValue>
{
    /// <summary>
    /// The bottom of each stack is the key's base value and the top is its current value.
    /// </summary>
    private readonly Dictionary<TKey, Stack<TValue>> _store = new();
    private readonly TValue _defaultValue;

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedDictionary{TKey, TValue}"/> class.
    /// </summary>
    /// <param name="defaultValue">The default value for keys not in the dictionary.</param>
    public ManagedDictionary(TValue defaultValue = default!)
    {
        _defaultValue = defaultValue;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedDictionary{TKey, TValue}"/> class with initial values.
    /// </summary>
    /// <param name="initialValues">Initial key-value pairs.</param>
    /// <param name="defaultValue">The default value for keys not in the dictionary.</param>
    public ManagedDictionary(IDictionary<TKey, TValue> initialValues, TValue defaultValue = default!)
    {
        _defaultValue = defaultValue;
        foreach (var kvp in initialValues)
        {
            Stack<TValue> stack = new();
            stack.Push(kvp.Value);
            _store[kvp.Key] = stack;
        }
    }

    /// <summary>
    /// Gets the current value for the specified key.
    /// </summary>
    /// <param name="key">The key to look up.</param>
    /// <returns>The current value for the key, or the default value if the key does not exist.</returns>
    public TValue GetValue(TKey key)
    {
        // A missing key reads as the default without creating an entry.
        if (_store.TryGetValue(key, out Stack<TValue>? stack) && stack.Count > 0)
        {
            return stack.Peek();
        }

        return _defaultValue;
    }

    /// <summary>
    /// Replaces the current value for the specified key (overwrite without history).
    /// </summary>
    /// <param name="key">The key to set.</param>
    /// <param name="value">The value to set.</param>
    public void SetValue(TKey key, TValue value)
    {
        if (!_store.TryGetValue(key, out Stack<TValue>? stack))
        {
            stack = new Stack<TValue>();
            // Seeding with the default means the first SetValue on a new key replaces that
            // default, so the value becomes the base.
            stack.Push(_defaultValue);
            _store[key] = stack;
        }

        if (stack.Count > 0)
        {
            stack.Pop();
        }

        stack.Push(value);
    }

    /// <summary>
    /// Pushes a value onto the stack for the specified key, saving the current value in history.
    /// </summary>
    /// <param name="key">The key to push to.</param>
    /// <param name="value">The value to push.</param>
    public void Push(TKey key, TValue value)
    {
        if (!_store.TryGetValue(key, out Stack<TValue>? stack))
        {
            stack = new Stack<TValue>();
            // The default becomes the base, so a later Pop returns to it.
            stack.Push(_defaultValue);
            _store[key] = stack;
        }

        stack.Push(value);
    }

    /// <summary>
    /// Pops the current value for the specified key, restoring the previous value.
    /// </summary>
    /// <param name="key">The key to pop from.</param>
    /// <returns>The restored value.</returns>
    public TValue Pop(TKey key)
    {
        // The base is never popped. A missing key or a base-only stack returns the current value
        // unchanged.
        if (_store.TryGetValue(key, out Stack<TValue>? stack) && stack.Count > 1)
        {
            stack.Pop();
            return stack.Peek();
        }

        return GetValue(key);
    }

    /// <summary>
    /// Sets the base value for the specified key, updating history.
    /// Used for propagating changes when the original value changes.
    /// </summary>
    /// <param name="key">The key to set.</param>
    /// <param name="value">The new base value.</param>
    public void SetBase(TKey key, TValue value)
    {
        if (!_store.TryGetValue(key, out Stack<TValue>? stack))
        {
            stack = new Stack<TValue>();
            stack.Push(value);
            _store[key] = stack;
            return;
        }

        // Reconstruct the stack with the new base at the bottom
        // ToArray lists top first. For example, base B under O1 and O2 gives [O2, O1, B], and
        // indexes 1..0 push O1 and then O2 back onto the new base.
        TValue[] currentValues = stack.ToArray();

        stack.Clear();
        stack.Push(value);

        // Re-push original values except the old base
        for (int i = currentValues.Length - 2; i >= 0; i--)
        {
            stack.Push(currentValues[i]);
        }
    }

    /// <summary>
    /// Clears all overrides, keeping only the base values.
    /// </summary>
    public void ClearOverrides()
    {
        foreach (Stack<TValue> stack in _store.Values)
        {
            while (stack.Count > 1)
            {
                stack.Pop();
            }
        }
    }

    /// <summary>
    /// Resets all values to their base state, removing all overrides.
    /// </summary>
    public void ResetToOriginal()
    {
        // Here this matches ClearOverrides: bases set through SetValue or SetBase are kept.
        ClearOverrides();
    }
}
