using System;

namespace NorlaRio.X64.Assembly.Stateful;

/// <summary>
/// One override placed on an <see cref="AssemblyValueSite{T}"/>: the value the site should take, the
/// priority of the claim and who asked for it.
/// </summary>
/// <typeparam name="T">The unmanaged type of the value the site holds.</typeparam>
public sealed class AssemblyValueOverride<T> where T : unmanaged
{
    /// <summary>
    /// Only a site creates overrides, and it supplies the sequence from its own counter, so
    /// sequences order overrides within one site only.
    /// </summary>
    internal AssemblyValueOverride(object owner, T value, int priority, long sequence, string? reason)
    {
        Owner = owner;
        Value = value;
        Priority = priority;
        Sequence = sequence;
        Reason = reason;
    }

    /// <summary>The object on whose behalf the override was placed.</summary>
    public object Owner { get; }

    /// <summary>The value the site should take while this override is in effect.</summary>
    public T Value { get; internal set; }

    /// <summary>The priority of the claim. Higher wins; the most recent wins ties.</summary>
    public int Priority { get; }

    /// <summary>The order in which the override was placed within its site.</summary>
    public long Sequence { get; }

    /// <summary>Free-text note on why the owner wants the value.</summary>
    public string? Reason { get; }

    public override string ToString()
        => $"{DescribeOwner(Owner)} = {Value} (priority {Priority}{(Reason is null ? "" : ", " + Reason)})";

    /// <summary>
    /// Strings print as given, types by name, anything else by its runtime type name, so two owners
    /// of the same class print alike.
    /// </summary>
    internal static string DescribeOwner(object owner) => owner switch
    {
        string text => text,
        Type type => type.Name,
        null => "<null>",
        _ => owner.GetType().Name,
    };
}

/// <summary>
/// Disposable handle returned when an override is placed. Disposing it removes the override.
/// </summary>
public sealed class AssemblyValueOverrideScope : IDisposable
{
    private Action? _release;

    internal AssemblyValueOverrideScope(Action release) => _release = release;

    public void Dispose()
    {
        // The delegate is taken and cleared before it runs, so a second Dispose finds null and
        // does nothing.
        Action? release = _release;
        _release = null;
        release?.Invoke();
    }
}
