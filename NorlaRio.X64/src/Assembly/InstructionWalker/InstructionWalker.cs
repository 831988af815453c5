using Iced.Intel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NorlaRio.X64.Assembly.InstructionWalker
{
    /// <summary>
    /// Represents an instruction walker that processes instructions sequentially.
    /// </summary>
    public sealed class InstructionWalker
    {
        private readonly ulong _startAddress;
        private readonly InstructionWalkerConfig _config;
        private readonly ILogger? _logger;
        /// <summary>
        /// Decoded on first access to Instructions and reused by every walk until Invalidate is
        /// called.
        /// </summary>
        private IReadOnlyList<Instruction>? _instructions;

        // Cached cursor state so TryWalk / TryWalkContext can be called one
        // method at a time and still resume where the previous call left off.
        private int _cursor;
        /// <summary>
        /// False until the first TryAdvance after construction or Reset. It decides when _cursor is
        /// anchored again.
        /// </summary>
        private bool _cursorInitialised;
        /// <summary>
        /// Set by the first multi-rule walk, so later TryWalk calls return false until Reset.
        /// </summary>
        private bool _multiRuleWalkStarted;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstructionWalker"/> class.
        /// </summary>
        /// <param name="startAddress">Start address.</param>
        /// <param name="config">Configuration.</param>
        /// <param name="logger">Optional logger.</param>
        public InstructionWalker(ulong startAddress, InstructionWalkerConfig config, ILogger? logger = null)
        {
            _startAddress = startAddress;
            // WalkRules is read again on every walk, so reassigning it on the config after
            // construction takes effect.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger;
        }

        /// <summary>
        /// Gets the start address.
        /// </summary>
        public ulong StartAddress => _startAddress;

        /// <summary>
        /// Gets the decoded instructions from the start address.
        /// </summary>
        public IReadOnlyList<Instruction> Instructions => _instructions ??= Disassemble(_startAddress);

        /// <summary>
        /// Resets the walker to its initial state so the next TryWalk / TryWalkContext
        /// call starts a fresh walk from the configured start. Call this when a single
        /// result has been consumed and you want to query the instruction stream
        /// again from the top.
        /// </summary>
        public void Reset()
        {
            // Clears only the cursor state. The cached disassembly survives, so the next walk does
            // not decode again.
            _cursor = 0;
            _cursorInitialised = false;
            _multiRuleWalkStarted = false;
        }

        /// <summary>
        /// Drops the cached disassembly and resets the walker, so the next walk
        /// decodes the instruction stream again.
        /// </summary>
        public void Invalidate()
        {
            _instructions = null;
            Reset();
        }

        /// <summary>
        /// Matches instructions against a rule, yielding every hit as a context.
        /// Unlike <see cref="TryWalkContext"/>, this doesn't track or consult any
        /// cached cursor state and doesn't stop on the first hit.
        /// </summary>
        /// <param name="rule">Rule to match instructions against.</param>
        /// <returns>Each matching instruction, in walk order.</returns>
        public IEnumerable<InstructionWalkContext> Matches(InstructionWalkRule rule)
        {
            // Because this is an iterator, the null check runs only when enumeration starts, not
            // when Matches is called.
            if (rule == null) throw new ArgumentNullException(nameof(rule));

            IReadOnlyList<Instruction> instructions = Instructions;
            bool backwards = rule.StartFrom == InstructionWalkerStartMode.End;
            // Each enumeration resolves its own start index and never touches _cursor, so several
            // Matches loops can run side by side.
            int index = ResolveStartIndex(rule, instructions);

            while (index >= 0 && index < instructions.Count)
            {
                Instruction instruction = instructions[index];
                // Steps before testing, so the loop advances whether or not the instruction
                // matches.
                index += backwards ? -1 : 1;

                if (rule.Predicate == null || rule.Predicate(instruction))
                {
                    yield return new InstructionWalkContext { Address = instruction.IP, Instruction = instruction };
                }
            }
        }

        /// <summary>
        /// Matches instructions against a rule, extracting a typed value from each hit.
        /// </summary>
        /// <typeparam name="T">Unmanaged integral value type the rule's extractor produces.</typeparam>
        /// <param name="rule">Rule to match instructions against. Must carry an extractor.</param>
        /// <returns>The extracted value for each matching instruction, in walk order.</returns>
        public IEnumerable<T> Extract<T>(InstructionWalkRule rule) where T : unmanaged
        {
            // The null-conditional also catches a null rule. As with Matches, this throws only
            // once the result is enumerated.
            if (rule?.Extractor == null)
                throw new ArgumentException("Rule must carry an extractor.", nameof(rule));

            foreach (InstructionWalkContext context in Matches(rule))
            {
                ExtractionResult extracted = rule.Extractor(context.Instruction);
                // An instruction whose extractor fails is skipped silently rather than ending the
                // sequence.
                if (extracted.Success)
                {
                    yield return ConvertValue<T>(extracted.Value);
                }
            }
        }

        // --- public resolve API ----------------------------------------------

        /// <summary>
        /// Walks the configured rules, returning the extracted value on the first match.
        /// Returns false when no rule is configured, no extractor is configured,
        /// bounds are exceeded, or nothing matches.
        /// </summary>
        public bool TryWalk<T>(out T result) where T : unmanaged
        {
            result = default;

            if (_config.WalkRules.Length == 0)
            {
                _logger?.LogWarning("No walk rules configured for 0x{StartAddress:X16}.", _startAddress);
                return false;
            }

            // Any config with two or more rules takes the chained walk. A single rule uses the
            // resumable cursor.
            if (_config.WalkRules.Length > 1)
            {
                return TryWalkMultiRule(out result);
            }

            // Repeated calls resume after the previous hit and yield successive matches until
            // Reset.
            return TryWalkSingleRule(_config.WalkRules[0], out result);
        }

        /// <summary>
        /// Walks a single-rule config and returns the full instruction context
        /// (address + decoded instruction) of the first match.
        /// Useful when the caller needs instruction metadata (e.g. CVT kind)
        /// rather than a raw extracted integer.
        /// </summary>
        public bool TryWalkContext(out InstructionWalkContext context)
        {
            context = default;

            // Context mode does no chaining, so multi-rule configs are rejected rather than walked
            // in part.
            if (_config.WalkRules.Length != 1)
            {
                _logger?.LogWarning(
                    "TryWalkContext requires exactly one walk rule; this config has {RuleCount}.",
                    _config.WalkRules.Length);
                return false;
            }

            InstructionWalkRule rule = _config.WalkRules[0];
            // CreateContext always returns true. It sits in the && so the context is filled only
            // after a match.
            return TryAdvance(rule, out Instruction instruction) && CreateContext(in instruction, out context);
        }

        private bool TryWalkSingleRule<T>(InstructionWalkRule rule, out T result) where T : unmanaged
        {
            result = default;

            while (TryAdvance(rule, out Instruction instruction))
            {
                // A match with no extractor ends the walk with false, and the cursor already sits
                // past that instruction.
                if (rule.Extractor == null)
                {
                    _logger?.LogWarning(
                        "Single-rule walk matched at 0x{InstructionAddress:X16} but the rule has no extractor.",
                        instruction.IP);
                    return false;
                }

                ExtractionResult extracted = rule.Extractor(instruction);
                if (extracted.Success)
                {
                    result = ConvertValue<T>(extracted.Value);
                    return true;
                }

                // A rejected extraction keeps scanning from the next match. With no predicate,
                // that is simply the next instruction.
                _logger?.LogTrace(
                    "Extractor rejected 0x{InstructionAddress:X16}; continuing.", instruction.IP);
            }

            return false;
        }

        /// <summary>
        /// Advances to the next instruction matching <paramref name="rule"/>:
        /// the first match overall on a fresh cursor, or the position the
        /// previous call stopped at when called again.
        /// Returns false once nothing is left to match.
        /// </summary>
        private bool TryAdvance(InstructionWalkRule rule, out Instruction instruction)
        {
            instruction = default;
            IReadOnlyList<Instruction> instructions = Instructions;

            if (instructions.Count == 0)
            {
                _logger?.LogWarning("Nothing decoded at 0x{StartAddress:X16}.", _startAddress);
                return false;
            }

            if (!_cursorInitialised)
            {
                // The start index is resolved only once, from the rule passed on this first call.
                // Later calls continue from _cursor even when given a different rule.
                _cursor = ResolveStartIndex(rule, instructions);
                _cursorInitialised = true;
            }

            bool backwards = rule.StartFrom == InstructionWalkerStartMode.End;

            while (_cursor >= 0 && _cursor < instructions.Count)
            {
                Instruction candidate = instructions[_cursor];

                // The cursor moves past the candidate before the test, so the next call starts
                // after the instruction returned here.
                _cursor += backwards ? -1 : 1;

                if (rule.Predicate == null || rule.Predicate(candidate))
                {
                    instruction = candidate;
                    return true;
                }
            }

            // Leaves _cursor out of range, so further calls also return false until Reset.
            return false;
        }

        private bool TryWalkMultiRule<T>(out T result) where T : unmanaged
        {
            result = default;

            // The chain runs once until the walker is reset.
            if (_multiRuleWalkStarted) return false;
            // Set before any work is done, so even a failed chain is not retried until Reset.
            _multiRuleWalkStarted = true;

            ulong currentAddress = _startAddress;

            for (int ruleIndex = 0; ruleIndex < _config.WalkRules.Length; ruleIndex++)
            {
                InstructionWalkRule rule = _config.WalkRules[ruleIndex];

                // Only a hop at the start address reuses the cached list. Every other hop decodes
                // again, and that result is not cached.
                IReadOnlyList<Instruction> instructions = currentAddress == _startAddress
                    ? Instructions
                    : Disassemble(currentAddress);

                if (instructions.Count == 0)
                {
                    _logger?.LogWarning("Nothing decoded at 0x{CurrentAddress:X16}; aborting walk.", currentAddress);
                    return false;
                }

                int index = ResolveStartIndex(rule, instructions);
                // Unlike the single-rule path, an out-of-range start aborts here with a log. In
                // Begin mode, a skip of at least Count ends up here.
                if (index < 0 || index >= instructions.Count)
                {
                    _logger?.LogWarning(
                        "Skip of {InstructionSkip} put the cursor out of bounds ({Index} of {Count}); aborting walk.",
                        rule.InstructionSkip, index, instructions.Count);
                    return false;
                }

                // Scan for the first instruction matching the predicate.
                bool backwards = rule.StartFrom == InstructionWalkerStartMode.End;
                Instruction? matched = null;
                while (index >= 0 && index < instructions.Count)
                {
                    Instruction candidate = instructions[index];
                    index += backwards ? -1 : 1;

                    if (rule.Predicate == null || rule.Predicate(candidate))
                    {
                        matched = candidate;
                        break;
                    }
                }

                if (matched == null)
                {
                    _logger?.LogWarning(
                        "No instruction at 0x{CurrentAddress:X16} matched the rule predicate; aborting walk.",
                        currentAddress);
                    return false;
                }

                Instruction instruction = matched.Value;

                // The first rule that has an extractor ends the chain, whether or not later rules
                // exist.
                if (rule.Extractor != null)
                {
                    ExtractionResult extracted = rule.Extractor(instruction);
                    if (!extracted.Success)
                    {
                        _logger?.LogWarning(
                            "Extractor failed at 0x{InstructionAddress:X16}.", instruction.IP);
                        return false;
                    }

                    result = ConvertValue<T>(extracted.Value);
                    return true;
                }

                // No extractor: follow a direct call target to the next rule,
                // otherwise continue after the matched instruction.
                currentAddress = instruction.FlowControl == FlowControl.Call
                    ? instruction.NearBranchTarget
                    : instruction.NextIP;
            }

            // Reached only when no rule in the chain had an extractor.
            _logger?.LogWarning("All {RuleCount} rules ran but none extracted a value.", _config.WalkRules.Length);
            return false;
        }

        private static int ResolveStartIndex(InstructionWalkRule rule, IReadOnlyList<Instruction> instructions)
        {
            // End mode anchors at the first Int3 rather than at the last instruction, then adds
            // the skip, which is usually negative. Example: Int3 at index 10 with skip -2 starts
            // at 8 and walks 8, 7, ... toward 0.
            if (rule.StartFrom == InstructionWalkerStartMode.End)
            {
                // Locate the first Int3 (CC); fall back to the final instruction.
                int int3Index = instructions.Count - 1;
                for (int i = 0; i < instructions.Count; i++)
                {
                    if (instructions[i].Code == Code.Int3)
                    {
                        int3Index = i;
                        break;
                    }
                }

                // Clamped at 0 below but not above. Int3 at 10 with skip -20 starts at 0, while a
                // positive skip can pass Count, which callers treat as no match.
                return Math.Max(0, int3Index + rule.InstructionSkip);
            }

            // In Begin mode a negative skip is clamped to 0.
            return Math.Max(0, rule.InstructionSkip);
        }

        private static T ConvertValue<T>(ulong value) where T : unmanaged
        {
            Type t = typeof(T);

            // Only integral types pass. Float, double, bool and structs are rejected even though
            // they are unmanaged.
            if (t != typeof(ulong) && t != typeof(uint) && t != typeof(ushort) && t != typeof(byte) &&
                t != typeof(long) && t != typeof(int) && t != typeof(short) && t != typeof(sbyte) &&
                t != typeof(nint) && t != typeof(nuint))
            {
                throw new NotSupportedException($"Extraction to {t} is not supported; use an integral type.");
            }

            // Little-endian extraction: reinterpret the low bytes of the ulong as T.
            if (!BitConverter.IsLittleEndian)
            {
                throw new PlatformNotSupportedException("Extraction assumes a little-endian layout.");
            }

            // Reads the low sizeof(T) bytes. Example: 0x1122334455667788 as ushort gives 0x7788,
            // and 0xFFFFFFFFFFFFFFFF as int gives -1. nint and nuint take all 8 bytes in a 64-bit
            // process.
            return Unsafe.ReadUnaligned<T>(ref Unsafe.As<ulong, byte>(ref value));
        }

        private IReadOnlyList<Instruction> Disassemble(ulong address)
        {
            // Uses the config's scan options, including EndAddressExclusive and EndDetection, with
            // trailing padding kept.
            return FunctionBoundary.Disassemble(address, _config.ToScanOptions(), _logger).Instructions;
        }

        internal static bool CreateContext(in Instruction instruction, out InstructionWalkContext context)
        {
            // Address repeats instruction.IP, so callers can read it without going through the
            // decoded instruction.
            context = new InstructionWalkContext { Address = instruction.IP, Instruction = instruction };
            return true;
        }
    }
}
