using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace NorlaRio.X64.Assembly.Stateful
{
    /// <summary>
    /// Tracks and manages assembly value sites for stateful operations.
    /// </summary>
    public sealed class ManagedAssemblyStateManager : IDisposable
    {
        /// <summary>
        /// Guards _entries and _disposed. Calls into sites are made outside it, on copies taken by
        /// Snapshot or Dispose.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Ordinal comparison matches names exactly, with no case or culture folding, so "Foo" and
        /// "foo" are two separate entries.
        /// </summary>
        private readonly Dictionary<string, StatefulAssemblyItemEntry> _entries =
            new Dictionary<string, StatefulAssemblyItemEntry>(StringComparer.Ordinal);
        private readonly ILogger _logger;
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManagedAssemblyStateManager"/> class.
        /// </summary>
        /// <param name="logger">Logger instance.</param>
        public ManagedAssemblyStateManager(ILogger? logger = null)
        {
            // A null logger falls back to a no-op one, so no later call needs a null check.
            _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        }

        /// <summary>
        /// Gets a snapshot of all managed globals.
        /// </summary>
        public IReadOnlyDictionary<string, StatefulAssemblyItemEntry> ManagedGlobals
        {
            get
            {
                lock (_gate)
                {
                    // Returns a copy, so callers can enumerate it while other threads register or
                    // remove names.
                    return new Dictionary<string, StatefulAssemblyItemEntry>(_entries, StringComparer.Ordinal);
                }
            }
        }

        /// <summary>
        /// Registers a site under <paramref name="name"/>, replacing any existing registration for it.
        /// </summary>
        /// <param name="name">Global name.</param>
        /// <param name="site">Site to register.</param>
        /// <param name="exposed">Whether the global is part of the public API.</param>
        /// <returns><see langword="true"/> when the site was registered; <see langword="false"/> when it was null.</returns>
        public bool Register(string name, IAssemblyValueSite? site, bool exposed = true)
        {
            // IsNullOrEmpty also rejects null, which the dictionary would not accept as a key.
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Name must be non-empty.", nameof(name));

            // A null site is a soft failure. It is logged and reported as false rather than
            // thrown, and this happens before the lock and the disposed check.
            if (site == null)
            {
                _logger.LogWarning("[{Name}] was not registered: no site was resolved for it.", name);
                return false;
            }

            lock (_gate)
            {
                // Checked under the lock so that a registration cannot land after Dispose has
                // copied and cleared the entries.
                ThrowIfDisposed();

                // Registering the same site instance again is silent; only a different instance is
                // logged. The displaced site is not disposed here.
                if (_entries.TryGetValue(name, out StatefulAssemblyItemEntry? existing) &&
                    !ReferenceEquals(existing.Site, site))
                {
                    _logger.LogWarning(
                        "[{Name}] is being re-registered against a different site; the previous one is no longer managed.",
                        name);
                }

                // Always replaces, so the last registration for a name wins, including its
                // exposure flag.
                _entries[name] = new StatefulAssemblyItemEntry(name, site, exposed);
            }

            _logger.LogDebug("Registered [{Name}] -> {Site}.", name, site);
            return true;
        }

        /// <summary>
        /// Removes the registration under <paramref name="name"/>.
        /// </summary>
        /// <param name="name">Global name.</param>
        /// <returns><see langword="true"/> when a registration was removed; otherwise <see langword="false"/>.</returns>
        public bool Unregister(string name)
        {
            // Also works after Dispose, returning false because the entries were cleared. The
            // removed site is not disposed.
            lock (_gate)
            {
                return _entries.Remove(name);
            }
        }

        /// <summary>
        /// Tries to get the site registered under <paramref name="name"/>, of any value type.
        /// </summary>
        /// <param name="name">Global name.</param>
        /// <param name="site">Resolved site.</param>
        /// <returns><see langword="true"/> when a registration exists; otherwise <see langword="false"/>.</returns>
        public bool TryGet(string name, out IAssemblyValueSite? site)
        {
            lock (_gate)
            {
                // A null name makes the dictionary throw ArgumentNullException.
                if (_entries.TryGetValue(name, out StatefulAssemblyItemEntry? entry))
                {
                    site = entry.Site;
                    return true;
                }
            }

            site = null;
            return false;
        }

        /// <summary>
        /// Tries to get the site registered under <paramref name="name"/>, typed.
        /// </summary>
        /// <typeparam name="T">Value type of the site.</typeparam>
        /// <param name="name">Global name.</param>
        /// <param name="site">Resolved site; null when the registration holds a different value type.</param>
        /// <returns><see langword="true"/> when a registration of that exact type exists.</returns>
        public bool TryGet<T>(string name, out IAssemblyValueSite<T>? site) where T : unmanaged
        {
            // The typed interface must match exactly. A site registered as IAssemblyValueSite<int>
            // is not returned for T = uint, and the method gives false with a null site.
            site = TryGet(name, out IAssemblyValueSite? s) ? s as IAssemblyValueSite<T> : null;
            return site != null;
        }

        /// <summary>
        /// Clears every override the given owner pushed, across all registered sites.
        /// </summary>
        /// <param name="owner">Owning party.</param>
        /// <returns>Number of sites that actually lost an override.</returns>
        public int ClearOwner(object owner)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));

            int cleared = 0;

            // Iterates a copy, so site calls run without holding _gate and a concurrent Register
            // or Unregister cannot break the loop.
            foreach (StatefulAssemblyItemEntry entry in Snapshot())
            {
                // A site that throws is logged and skipped. The remaining sites are still cleared,
                // and the failing one is not counted.
                try
                {
                    // Counts only sites where this owner actually held an override, so an unknown
                    // owner yields 0.
                    if (entry.Site.ClearOverrides(owner)) cleared++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to clear overrides on [{Name}].", entry.Name);
                }
            }

            _logger.LogInformation("Cleared {Affected} sites for owner {Owner}.", cleared,
                AssemblyValueOverride<int>.DescribeOwner(owner));
            return cleared;
        }

        /// <summary>
        /// Drops every override and pop, restoring the captured defaults.
        /// </summary>
        public void RestoreAllDefaults()
        {
            // Same isolation per site as ClearOwner: a failure on one site does not stop the
            // others.
            foreach (StatefulAssemblyItemEntry entry in Snapshot())
            {
                try { entry.Site.RestoreOriginal(); }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to restore [{Name}].", entry.Name);
                }
            }
        }

        /// <summary>
        /// Unwinds the LIFO stack one level on every site.
        /// Prefer <see cref="ClearOwner"/>: this unwinds regardless of who pushed the level,
        /// which only lines up correctly if a single party pushed every site together.
        /// </summary>
        [Obsolete("Prefer ClearOwner: PopAll unwinds one level everywhere regardless of who pushed it, " +
            "which only lines up if a single party pushed every site together.")]
        public void PopAll()
        {
            // Each site is popped on its own; one throwing does not stop the rest.
            foreach (StatefulAssemblyItemEntry entry in Snapshot())
            {
                try { entry.Site.Pop(); }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to pop [{Name}].", entry.Name);
                }
            }
        }

        /// <summary>
        /// Lists the sites that currently hold an override, with the owners responsible.
        /// </summary>
        public IReadOnlyList<string> DescribeActiveOverrides()
        {
            var lines = new List<string>();

            foreach (StatefulAssemblyItemEntry entry in Snapshot())
            {
                IReadOnlyList<string> descriptions = entry.Site.DescribeOverrides();
                // Sites with no overrides are left out entirely, so an empty list means nothing is
                // overridden.
                if (descriptions.Count == 0) continue;

                // Each site adds its entry line, followed by its override lines indented four
                // spaces, highest priority first.
                lines.Add(entry.ToString());
                foreach (string description in descriptions)
                {
                    lines.Add("    " + description);
                }
            }

            return lines;
        }

        /// <summary>
        /// Releases all resources used by the object.
        /// </summary>
        public void Dispose()
        {
            StatefulAssemblyItemEntry[] entries;

            lock (_gate)
            {
                // Second and later calls return at once, so this manager disposes each site at
                // most once.
                if (_disposed) return;
                _disposed = true;

                // Entries are copied and cleared under the lock and disposed outside it, so site
                // disposal never runs while _gate is held.
                entries = new StatefulAssemblyItemEntry[_entries.Count];
                _entries.Values.CopyTo(entries, 0);
                _entries.Clear();
            }

            // A site that fails to dispose is logged, and the rest are still disposed.
            foreach (StatefulAssemblyItemEntry entry in entries)
            {
                try { entry.Site.Dispose(); }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to dispose [{Name}].", entry.Name);
                }
            }
        }

        /// <summary>
        /// Copies the current entries under the lock. Later registrations do not update the
        /// returned array.
        /// </summary>
        private StatefulAssemblyItemEntry[] Snapshot()
        {
            lock (_gate)
            {
                var snapshot = new StatefulAssemblyItemEntry[_entries.Count];
                _entries.Values.CopyTo(snapshot, 0);
                return snapshot;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ManagedAssemblyStateManager));
        }
    }
}
