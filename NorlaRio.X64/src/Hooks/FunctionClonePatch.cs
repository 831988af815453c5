namespace NorlaRio.X64.Hooks {
    /// <summary>
    /// Settings for a function-clone patch: the predicate, the site generator,
    /// a name and whether flags are preserved.
    /// </summary>
    public sealed class FunctionClonePatch {
        /// <summary>
        /// required with init means an object initializer must set both Predicate and Generator.
        /// The compiler rejects one that omits either.
        /// </summary>
        public required FunctionClonePatchPredicate Predicate { get; init; }
        public required FunctionClonePatchSite Generator { get; init; }

        /// <summary>
        /// A name for the patch. Default is "patch".
        /// </summary>
        public string Name { get; init; } = "patch";

        /// <summary>
        /// Whether the CPU flags are preserved. Default is true.
        /// </summary>
        public bool PreserveFlags { get; init; } = true;
    }
}
