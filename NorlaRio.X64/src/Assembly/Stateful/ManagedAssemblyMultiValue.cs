using System;
using System.Collections.Generic;

namespace NorlaRio.X64.Assembly.Stateful;

/// <summary>
/// One value written through to several instruction sites, for a constant the code repeats at more than
/// one place: changing only one of them would leave the others with the old value.
/// </summary>
/// <remarks>
/// Every member forwards to each site in order. Overrides, pushes and restores are repeated per site, so
/// after any of them the whole group shows the same effective value. <see cref="ValueChanged"/> is raised
/// once for the group per operation.
/// </remarks>
/// <typeparam name="T">The unmanaged type all sites hold.</typeparam>
public sealed class ManagedAssemblyMultiValue<T> : IAssemblyValueSite<T> where T : unmanaged
{
    /// <summary>
    /// Guards only the site list and the disposed flag. Calls into sites run outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<IAssemblyValueSite<T>> _sites = new();
    private bool _disposed;

    /// <summary>An empty group; add sites before the value is first read.</summary>
    public ManagedAssemblyMultiValue(string? description = null) => Description = description ?? "multi-site";

    /// <summary>A group over an existing set of sites, in the order given.</summary>
    public ManagedAssemblyMultiValue(IEnumerable<IAssemblyValueSite<T>> sites, string? description = null)
        : this(description)
    {
        // Goes through Add so that null sites are rejected the same way.
        foreach (IAssemblyValueSite<T> site in sites)
            Add(site);
    }

    /// <inheritdoc />
    public string Description { get; }

    /// <summary>The member sites, in the order they were added.</summary>
    public IReadOnlyList<IAssemblyValueSite<T>> Sites
    {
        // A snapshot array, so callers iterate without the lock. Pop, RestoreOriginal,
        // DescribeOverrides and ToString cast it back to an array.
        get { lock (_gate) return _sites.ToArray(); }
    }

    /// <inheritdoc />
    public nint InstructionAddress
    {
        // An empty group reports address 0 here, whereas OriginalValue and CurrentValue throw.
        get { lock (_gate) return _sites.Count > 0 ? _sites[0].InstructionAddress : 0; }
    }

    /// <inheritdoc />
    public T OriginalValue
    {
        // The first site stands for the whole group.
        get { lock (_gate) { EnsureNotEmpty(); return _sites[0].OriginalValue; } }
    }

    /// <inheritdoc />
    public T CurrentValue
    {
        get { lock (_gate) { EnsureNotEmpty(); return _sites[0].CurrentValue; } }
    }

    /// <inheritdoc />
    public int OverrideCount
    {
        get { lock (_gate) return _sites.Count > 0 ? _sites[0].OverrideCount : 0; }
    }

    /// <inheritdoc />
    public event Action<T>? ValueChanged;

    /// <summary>Adds a site to the group; it takes part in every subsequent operation.</summary>
    public void Add(IAssemblyValueSite<T> site)
    {
        if (site is null)
            throw new ArgumentNullException(nameof(site));

        lock (_gate)
        {
            ThrowIfDisposed();
            // A disposed group must not grow a site whose handle it no longer owns.
            _sites.Add(site);
        }
    }

    /// <inheritdoc />
    public T GetValue() => CurrentValue;

    /// <inheritdoc />
    public AssemblyValueOverrideScope SetOverride(object owner, T value, int priority = 0, string? reason = null)
    {
        IAssemblyValueSite<T>[] sites;

        lock (_gate)
        {
            ThrowIfDisposed();
            EnsureNotEmpty();
            // A site added after this snapshot receives no override from this call.
            sites = _sites.ToArray();
        }

        var scopes = new List<AssemblyValueOverrideScope>(sites.Length);

        foreach (IAssemblyValueSite<T> site in sites)
            scopes.Add(site.SetOverride(owner, value, priority, reason));

        // Raised with the requested value, not one reread from a site.
        ValueChanged?.Invoke(value);
        // Disposing the group scope disposes each per-site scope in order. Each per-site scope
        // releases at most once.
        return new AssemblyValueOverrideScope(() =>
        {
            foreach (AssemblyValueOverrideScope scope in scopes)
                scope.Dispose();
        });
    }

    /// <inheritdoc />
    public void SetValue(T value)
    {
        // After Dispose the list is empty, so this loops over nothing instead of throwing.
        foreach (IAssemblyValueSite<T> site in Sites)
            site.SetValue(value);

        ValueChanged?.Invoke(value);
    }

    /// <inheritdoc />
    public void Push(T value)
    {
        foreach (IAssemblyValueSite<T> site in Sites)
            site.Push(value);

        ValueChanged?.Invoke(value);
    }

    /// <inheritdoc />
    public T Pop()
    {
        // An empty group returns default, just as a single site returns its value on an empty
        // stack.
        IAssemblyValueSite<T>[] sites = (IAssemblyValueSite<T>[])Sites;

        if (sites.Length == 0)
            return default;

        foreach (IAssemblyValueSite<T> site in sites)
            site.Pop();

        T value = sites[0].CurrentValue;
        ValueChanged?.Invoke(value);
        return value;
    }

    void IAssemblyValueSite.Pop() => Pop();

    /// <inheritdoc />
    public bool ClearOverrides(object owner)
    {
        bool removed = false;

        // The |= operator visits every site even after one has already reported a removal.
        foreach (IAssemblyValueSite<T> site in Sites)
            removed |= site.ClearOverrides(owner);

        if (removed)
            ValueChanged?.Invoke(CurrentValue);

        return removed;
    }

    /// <inheritdoc />
    public void RestoreOriginal()
    {
        IAssemblyValueSite<T>[] sites = (IAssemblyValueSite<T>[])Sites;

        if (sites.Length == 0)
            return;

        foreach (IAssemblyValueSite<T> site in sites)
            site.RestoreOriginal();

        ValueChanged?.Invoke(sites[0].CurrentValue);
    }

    /// <inheritdoc />
    public IReadOnlyList<string> DescribeOverrides()
    {
        IAssemblyValueSite<T>[] sites = (IAssemblyValueSite<T>[])Sites;
        return sites.Length > 0 ? sites[0].DescribeOverrides() : Array.Empty<string>();
    }

    /// <summary>Disposes every member site and releases their handles.</summary>
    public void Dispose()
    {
        IAssemblyValueSite<T>[] sites;

        lock (_gate)
        {
            if (_disposed)
                return;

            // Set before the sites are disposed, so a concurrent Add throws instead of joining a
            // group that is being torn down.
            _disposed = true;

            // Detach under the lock, dispose outside it: a handle that restores on dispose must
            // not do so while another caller can still enumerate the group, and handlers are free
            // to call straight back into this group.
            sites = _sites.ToArray();
            _sites.Clear();
        }

        // Each site restores its own instruction as it is disposed.
        foreach (IAssemblyValueSite<T> site in sites)
            site.Dispose();

        ValueChanged = null;
        GC.SuppressFinalize(this);
    }

    private void EnsureNotEmpty()
    {
        if (_sites.Count == 0)
            throw new InvalidOperationException($"'{Description}' holds no sites; nothing was resolved for it.");
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(Description);
    }

    public override string ToString()
    {
        IAssemblyValueSite<T>[] sites = (IAssemblyValueSite<T>[])Sites;
        return sites.Length > 0 ? $"{Description} = {sites[0].CurrentValue} across {sites.Length} sites" : $"{Description} (empty)";
    }
}
