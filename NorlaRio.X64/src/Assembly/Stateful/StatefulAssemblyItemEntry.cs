namespace NorlaRio.X64.Assembly.Stateful
{
    /// <summary>
    /// Represents a managed global sites entry.
    /// </summary>
    public sealed class StatefulAssemblyItemEntry
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StatefulAssemblyItemEntry"/> class.
        /// </summary>
        /// <param name="name">Global name.</param>
        /// <param name="site">Required site.</param>
        /// <param name="exposed">Whether this global is part of the public API.</param>
        public StatefulAssemblyItemEntry(string name, IAssemblyValueSite site, bool exposed = true)
        {
            // Arguments are stored as given, with no checks. Register validates the name and site
            // before it creates an entry.
            Name = name;
            Site = site;
            Exposed = exposed;
        }

        /// <summary>
        /// Gets the global name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the site.
        /// </summary>
        public IAssemblyValueSite Site { get; }

        /// <summary>
        /// Gets whether this global is public API or internal-only parameter plumbing.
        /// </summary>
        public bool Exposed { get; }

        /// <summary>
        /// Returns a string representation of the entry.
        /// </summary>
        /// <returns>Name, site and exposure.</returns>
        public override string ToString()
        {
            // Internal entries get a " (internal)" suffix, e.g. "Speed: <site> (internal)".
            // Exposed entries print only the name and site.
            return $"{Name}: {Site}{(Exposed ? string.Empty : " (internal)")}";
        }
    }
}
