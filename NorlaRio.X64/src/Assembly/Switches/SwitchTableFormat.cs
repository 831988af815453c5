namespace NorlaRio.X64.Assembly.Switches
{
    /// <summary>
    /// Represents a switch-table entry encoding.
    /// </summary>
    public enum SwitchTableEntryEncoding
    {
        /// <summary>
        /// Entries are unsigned 32-bit displacements added to the table base.
        /// </summary>
        UnsignedRelative32,

        /// <summary>
        /// Entries are signed 32-bit displacements added to the table base.
        /// </summary>
        SignedRelative32
    }

    /// <summary>
    /// Represents a switch-table layout.
    /// </summary>
    public enum SwitchTableLayout
    {
        /// <summary>
        /// Direct table entries, where each case has its own relative entry.
        /// </summary>
        Direct,

        /// <summary>
        /// A small index-map table points into a shared relative-entry table.
        /// </summary>
        ByteMapped
    }
}
