using System;

namespace NorlaRio.X64.Assembly.InstructionWalker
{
    /// <summary>
    /// Configuration for instruction walking.
    /// </summary>
    public class InstructionWalkerConfig
    {
        /// <summary>
        /// Gets or sets the bitness of the code.
        /// </summary>
        public int Bitness { get; set; } = 64;

        /// <summary>
        /// Gets or sets the walk rules to apply.
        /// </summary>
        public InstructionWalkRule[] WalkRules { get; set; } = Array.Empty<InstructionWalkRule>();

        /// <summary>
        /// Gets or sets the maximum read length.
        /// </summary>
        public int MaxReadLength { get; set; } = 4096;

        /// <summary>
        /// Gets or sets the maximum number of instructions to decode.
        /// </summary>
        public int MaxInstructions { get; set; } = 1000;

        /// <summary>
        /// Gets or sets an optional boundary: instructions starting at or past this
        /// address won't be decoded at all. 0 (default) leaves decoding bounded only
        /// by MaxReadLength / MaxInstructions. Useful for confining a chained walk
        /// (multi-rule, so it follows direct call targets) to within one function,
        /// stopping cleanly instead of wandering into whatever lives next.
        /// </summary>
        public ulong EndAddressExclusive { get; set; } = 0;

        /// <summary>
        /// Gets or sets how <see cref="EndAddressExclusive"/> is found — see
        /// <see cref="FunctionEndDetection"/>. Leave at the default when no end
        /// address is set.
        /// </summary>
        public FunctionEndDetection EndDetection { get; set; } = FunctionEndDetection.FirstInt3;

        /// <summary>
        /// Creates the <see cref="FunctionScanOptions"/> these walk settings
        /// describe, without trimming trailing padding.
        /// </summary>
        public FunctionScanOptions ToScanOptions() => new FunctionScanOptions
        {
            Bitness = Bitness,
            MaxBytes = MaxReadLength,
            MaxInstructions = MaxInstructions,
            EndAddressExclusive = EndAddressExclusive,
            EndDetection = EndDetection,
            TrimTrailingPadding = false
        };
    }

    /// <summary>
    /// Represents a walk rule for instruction traversal.
    /// </summary>
    public class InstructionWalkRule
    {
        /// <summary>
        /// Gets or sets the instruction skip.
        /// </summary>
        public int InstructionSkip { get; set; }

        /// <summary>
        /// Gets or sets the start mode.
        /// </summary>
        public InstructionWalkerStartMode StartFrom { get; set; }

        /// <summary>
        /// Gets or sets the predicate to match instructions.
        /// </summary>
        public InstructionPredicate? Predicate { get; set; }

        /// <summary>
        /// Gets or sets the extractor to process instructions.
        /// </summary>
        public InstructionExtractor? Extractor { get; set; }

        /// <summary>
        /// Creates a skip-and-extract rule.
        /// </summary>
        /// <param name="skip">Instructions to skip from the (begin- or end-anchored) start.</param>
        /// <param name="extractor">Extractor applied to the instruction at that position.</param>
        /// <param name="startFrom">Where the walk anchors the skip from.</param>
        public static InstructionWalkRule SkipAndExtract(int skip, InstructionExtractor extractor,
            InstructionWalkerStartMode startFrom = InstructionWalkerStartMode.Begin)
        {
            // There is no predicate, so every instruction matches. In a single-rule walk the
            // extractor is tried at the skip position and, if it fails, on each following
            // instruction in turn. In a multi-rule chain only the instruction at the skip position
            // is used, and a failed extraction ends the walk. With End, the skip counts from the
            // first Int3.
            return new InstructionWalkRule
            {
                InstructionSkip = skip,
                StartFrom = startFrom,
                Extractor = extractor
            };
        }

        /// <summary>
        /// Creates a find-first-match-and-extract rule.
        /// </summary>
        /// <param name="predicate">Predicate the instruction must satisfy.</param>
        /// <param name="extractor">Extractor applied to the matched instruction.</param>
        /// <param name="skip">Instructions to skip from the start before scanning for a match.</param>
        /// <param name="startFrom">Where the walk anchors the scan from.</param>
        public static InstructionWalkRule FindAndExtract(InstructionPredicate predicate, InstructionExtractor extractor,
            int skip = 0, InstructionWalkerStartMode startFrom = InstructionWalkerStartMode.Begin)
        {
            // The skip only sets where scanning begins. The first instruction from there that
            // satisfies the predicate is used, walking backwards when startFrom is End. A negative
            // skip with Begin is clamped to 0. If the extractor rejects a match, a single-rule
            // walk moves on to the next match, while a chained walk gives up.
            return new InstructionWalkRule
            {
                InstructionSkip = skip,
                StartFrom = startFrom,
                Predicate = predicate,
                Extractor = extractor
            };
        }
    }
}
