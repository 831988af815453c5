using Iced.Intel;
using NorlaRio.X64.Memory.Scanners;
using Microsoft.Extensions.Logging;

namespace NorlaRio.X64.Assembly.InstructionWalker
{
    /// <summary>
    /// Represents an instruction walk context.
    /// </summary>
    public struct InstructionWalkContext
    {
        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        public ulong Address;

        /// <summary>
        /// Gets or sets the instruction.
        /// </summary>
        public Instruction Instruction;
    }

    /// <summary>
    /// Result of instruction extraction.
    /// </summary>
    public struct ExtractionResult
    {
        /// <summary>
        /// Gets or sets whether extraction was successful.
        /// </summary>
        public bool Success;

        /// <summary>
        /// Gets or sets the extracted value.
        /// </summary>
        public ulong Value;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtractionResult"/> struct.
        /// </summary>
        /// <param name="success">Whether extraction was successful.</param>
        /// <param name="value">The extracted value.</param>
        public ExtractionResult(bool success, ulong value)
        {
            // Value means nothing when Success is false. Failed() leaves it at 0, which is also a
            // legal extracted value, so check Success first.
            Success = success;
            Value = value;
        }

        /// <summary>
        /// Creates a successful extraction result.
        /// </summary>
        /// <param name="value">The extracted value.</param>
        /// <returns>A successful result.</returns>
        public static ExtractionResult Succeeded(ulong value) => new ExtractionResult(true, value);

        /// <summary>
        /// Creates a failed extraction result.
        /// </summary>
        /// <returns>A failed result.</returns>
        public static ExtractionResult Failed() => new ExtractionResult(false, 0);
    }

    /// <summary>
    /// Delegate for extracting data from instructions.
    /// </summary>
    public delegate ExtractionResult InstructionExtractor(Instruction instruction);

    /// <summary>
    /// Delegate for instruction predicates.
    /// </summary>
    public delegate bool InstructionPredicate(Instruction instruction);

    /// <summary>
    /// Extension methods for DataScanner to enable instruction walking.
    /// </summary>
    public static class DataScannerInstructionWalkerExtensions
    {
        /// <summary>
        /// Creates an instruction walker from the current scanner position.
        /// </summary>
        /// <param name="scanner">The data scanner.</param>
        /// <param name="config">Instruction walker configuration.</param>
        /// <param name="logger">Optional logger.</param>
        /// <returns>A new instruction walker.</returns>
        public static InstructionWalker CreateWalker(this DataScanner scanner, InstructionWalkerConfig config, ILogger? logger = null)
        {
            // The walker anchors at the scanner's position at the time of this call; moving the
            // scanner later does not move the walker.
            return new InstructionWalker(scanner.CurrentAddress, config, logger);
        }
    }

    /// <summary>
    /// Helper methods for common instruction walking patterns.
    /// </summary>
    public static class InstructionWalkerHelpers
    {
        /// <summary>
        /// Extracts the register number used as the conversion source for movsxd, cvtsi2sd, or similar instructions.
        /// </summary>
        /// <param name="instr">The instruction to analyze.</param>
        /// <returns>The register value as ulong.</returns>
        public static ExtractionResult ExtractSourceRegister(Instruction instr)
        {
            // For conversion instructions like movsxd eax, ebx or cvtsi2sd xmm0, ebx
            // the source register is typically the second operand
            if (instr.OpCount >= 2 && instr.GetOpKind(1) == OpKind.Register)
            {
                // The value is Iced's Register enum number, not the hardware encoding; cast it
                // back to Register before comparing.
                return ExtractionResult.Succeeded((ulong)instr.GetOpRegister(1));
            }

            // Fails for instructions with a single operand and when operand 1 is memory or an
            // immediate, e.g. movsxd rax, dword ptr [rcx].
            return ExtractionResult.Failed();
        }

        /// <summary>
        /// Checks if an instruction has a memory operand.
        /// </summary>
        /// <param name="instr">The instruction to check.</param>
        /// <returns>True if the instruction has a memory operand.</returns>
        public static bool HasMemoryOperand(Instruction instr)
        {
            // Checks all five operand slots an Iced instruction can have.
            return instr.Op0Kind == OpKind.Memory ||
                   instr.Op1Kind == OpKind.Memory ||
                   instr.Op2Kind == OpKind.Memory ||
                   instr.Op3Kind == OpKind.Memory ||
                   instr.Op4Kind == OpKind.Memory;
        }

        /// <summary>
        /// Creates a predicate that matches instructions by mnemonic.
        /// </summary>
        /// <param name="mnemonic">The mnemonic to match.</param>
        /// <returns>A predicate function.</returns>
        public static InstructionPredicate IsMnemonic(Mnemonic mnemonic)
        {
            // The mnemonic is captured when the predicate is built.
            return (instr) => instr.Mnemonic == mnemonic;
        }

        /// <summary>
        /// Checks whether the instruction is a MOV.
        /// </summary>
        /// <returns>True for MOV instructions.</returns>
        public static bool IsMov(Instruction instr)
        {
            return instr.Mnemonic == Mnemonic.Mov;
        }

        /// <summary>
        /// Checks whether the instruction is a MOVSXD.
        /// </summary>
        /// <returns>True for MOVSXD instructions.</returns>
        public static bool IsMovsxd(Instruction instr)
        {
            return instr.Mnemonic == Mnemonic.Movsxd;
        }

        /// <summary>
        /// Checks whether the instruction is a LEA.
        /// </summary>
        /// <returns>True for LEA instructions.</returns>
        public static bool IsLea(Instruction instr)
        {
            return instr.Mnemonic == Mnemonic.Lea;
        }

        /// <summary>
        /// Checks whether the instruction is an IMUL.
        /// </summary>
        /// <returns>True for IMUL instructions.</returns>
        public static bool IsImul(Instruction instr)
        {
            return instr.Mnemonic == Mnemonic.Imul;
        }

        /// <summary>
        /// Checks whether the instruction is a CALL.
        /// </summary>
        /// <returns>True for CALL instructions.</returns>
        public static bool IsCall(Instruction instr)
        {
            return instr.Mnemonic == Mnemonic.Call;
        }

        /// <summary>
        /// Creates a predicate that matches instructions using a specific register.
        /// </summary>
        /// <param name="register">The register to match.</param>
        /// <returns>A predicate function.</returns>
        public static InstructionPredicate UsesRegister(Register register)
        {
            return (instr) =>
            {
                for (int i = 0; i < instr.OpCount; i++)
                {
                    // Compares the exact register, so UsesRegister(Register.RAX) does not match an
                    // instruction that uses EAX or AL.
                    if (instr.GetOpKind(i) == OpKind.Register && instr.GetOpRegister(i) == register)
                    {
                        return true;
                    }
                    if (instr.GetOpKind(i) == OpKind.Memory)
                    {
                        // Memory base and index belong to the whole instruction in Iced, so every
                        // memory operand checks the same pair.
                        if (instr.MemoryBase == register || instr.MemoryIndex == register)
                        {
                            return true;
                        }
                    }
                }
                return false;
            };
        }

        /// <summary>
        /// Checks if an instruction has a displacement.
        /// </summary>
        /// <param name="instr">The instruction to check.</param>
        /// <returns>True if the instruction has a displacement.</returns>
        public static bool HasDisplacement(Instruction instr)
        {
            // A zero displacement counts as none, so [rcx] and [rcx+0] both give false.
            return HasMemoryOperand(instr) && instr.MemoryDisplacement64 != 0;
        }

        /// <summary>
        /// Creates a predicate that matches instructions with a memory operand at a specific operand.
        /// </summary>
        /// <param name="operandIndex">The operand index.</param>
        /// <returns>A predicate function.</returns>
        public static InstructionPredicate HasMemoryOperandAt(int operandIndex)
        {
            // An index past OpCount yields false instead of reading an unused slot.
            return (instr) => operandIndex < instr.OpCount && instr.GetOpKind(operandIndex) == OpKind.Memory;
        }

        /// <summary>
        /// Combines multiple predicates with AND logic.
        /// </summary>
        /// <param name="predicates">Predicates to combine.</param>
        /// <returns>Combined predicate.</returns>
        public static InstructionPredicate And(params InstructionPredicate[] predicates)
        {
            return (instr) =>
            {
                // Predicates run in order and stop at the first false, so an empty list matches
                // everything. The params array is captured by reference, so changing its elements
                // later changes this predicate.
                foreach (var pred in predicates)
                {
                    if (!pred(instr)) return false;
                }
                return true;
            };
        }

        /// <summary>
        /// Combines multiple predicates with OR logic.
        /// </summary>
        /// <param name="predicates">Predicates to combine.</param>
        /// <returns>Combined predicate.</returns>
        public static InstructionPredicate Or(params InstructionPredicate[] predicates)
        {
            return (instr) =>
            {
                foreach (var pred in predicates)
                {
                    // Stops at the first true, so an empty list matches nothing.
                    if (pred(instr)) return true;
                }
                return false;
            };
        }

        /// <summary>
        /// Extracts the displacement from an instruction's memory operand.
        /// </summary>
        /// <param name="instr">The instruction to extract from.</param>
        /// <returns>Extraction result with displacement value.</returns>
        public static ExtractionResult ExtractDisplacement(Instruction instr)
        {
            if (HasMemoryOperand(instr))
            {
                // Succeeds even with a displacement of 0, unlike HasDisplacement. For a
                // RIP-relative operand Iced reports the absolute target here rather than the raw
                // offset.
                return ExtractionResult.Succeeded(instr.MemoryDisplacement64);
            }
            return ExtractionResult.Failed();
        }

        /// <summary>
        /// Extracts the displacement from a specific memory operand.
        /// </summary>
        /// <param name="operandIndex">The operand index to extract from.</param>
        /// <returns>An extractor function.</returns>
        public static InstructionExtractor ExtractDisplacementAt(int operandIndex)
        {
            return (instr) =>
            {
                // Fails when the index is past OpCount or that operand is not memory. The value is
                // the instruction's memory displacement.
                if (operandIndex >= instr.OpCount || instr.GetOpKind(operandIndex) != OpKind.Memory)
                {
                    return ExtractionResult.Failed();
                }
                return ExtractionResult.Succeeded(instr.MemoryDisplacement64);
            };
        }

        /// <summary>
        /// Extracts the immediate value from an instruction.
        /// </summary>
        /// <param name="instr">The instruction to extract from.</param>
        /// <returns>Extraction result with immediate value.</returns>
        public static ExtractionResult ExtractImmediate(Instruction instr)
        {
            for (int i = 0; i < instr.OpCount; i++)
            {
                var op = instr.GetOpKind(i);
                // Returns only the first operand of one of these immediate kinds. Immediate8_2nd
                // is not in the list.
                if (op == OpKind.Immediate8 || op == OpKind.Immediate8to16 ||
                    op == OpKind.Immediate8to32 || op == OpKind.Immediate32to64 ||
                    op == OpKind.Immediate16 || op == OpKind.Immediate32 ||
                    op == OpKind.Immediate64 || op == OpKind.Immediate8to64)
                {
                    // GetImmediate widens the value to ulong; ConvertValue later keeps only the
                    // low bytes for the requested type.
                    return ExtractionResult.Succeeded(instr.GetImmediate(i));
                }
            }
            return ExtractionResult.Failed();
        }

        /// <summary>
        /// Extracts the immediate value from a specific operand.
        /// </summary>
        /// <param name="operandIndex">The operand index to extract from.</param>
        /// <returns>An extractor function.</returns>
        public static InstructionExtractor ExtractImmediateAt(int operandIndex)
        {
            return (instr) =>
            {
                // An index past OpCount fails instead of reading an unused operand slot.
                if (operandIndex >= instr.OpCount)
                {
                    return ExtractionResult.Failed();
                }
                var op = instr.GetOpKind(operandIndex);
                if (op == OpKind.Immediate8 || op == OpKind.Immediate8to16 ||
                    op == OpKind.Immediate8to32 || op == OpKind.Immediate32to64 ||
                    op == OpKind.Immediate16 || op == OpKind.Immediate32 ||
                    op == OpKind.Immediate64 || op == OpKind.Immediate8to64)
                {
                    return ExtractionResult.Succeeded(instr.GetImmediate(operandIndex));
                }
                return ExtractionResult.Failed();
            };
        }

        /// <summary>
        /// Extracts the target address from a JMP, Jcc or CALL instruction.
        /// </summary>
        /// <param name="instr">The instruction to extract from.</param>
        /// <returns>Extraction result with target address value.</returns>
        public static ExtractionResult ExtractBranchTarget(Instruction instr)
        {
            // Only direct near branches qualify. Indirect jumps and calls have their own
            // FlowControl values and fail here, as do returns.
            if (instr.FlowControl == FlowControl.UnconditionalBranch ||
                instr.FlowControl == FlowControl.Call ||
                instr.FlowControl == FlowControl.ConditionalBranch)
            {
                return ExtractionResult.Succeeded(instr.NearBranchTarget);
            }
            return ExtractionResult.Failed();
        }

        /// <summary>
        /// Extracts the RIP-relative address from an instruction.
        /// </summary>
        /// <param name="instr">The instruction to extract from.</param>
        /// <returns>Extraction result with RIP-relative address.</returns>
        public static ExtractionResult ExtractRipRelativeAddress(Instruction instr)
        {
            // Only IP-relative memory operands succeed, and the result is the absolute address the
            // operand points to.
            if (instr.IsIPRelativeMemoryOperand)
            {
                return ExtractionResult.Succeeded(instr.IPRelativeMemoryAddress);
            }
            return ExtractionResult.Failed();
        }

        /// <summary>
        /// Extracts an absolute address from a memory operand.
        /// </summary>
        /// <param name="instr">The instruction to extract from.</param>
        /// <returns>Extraction result with absolute address.</returns>
        public static ExtractionResult ExtractAbsoluteAddress(Instruction instr)
        {
            // For absolute addresses, check if base and index are both none
            for (int i = 0; i < instr.OpCount; i++)
            {
                // A memory operand with neither base nor index is a plain absolute address.
                // RIP-relative operands have RIP as base, so they fail here.
                if (instr.GetOpKind(i) == OpKind.Memory && instr.MemoryBase == Register.None && instr.MemoryIndex == Register.None)
                {
                    return ExtractionResult.Succeeded(instr.MemoryDisplacement64);
                }
            }
            return ExtractionResult.Failed();
        }

        /// <summary>
        /// Extracts the instruction address (IP).
        /// </summary>
        /// <param name="instr">The instruction to extract from.</param>
        /// <returns>Extraction result with instruction address.</returns>
        public static ExtractionResult ExtractInstructionAddress(Instruction instr)
        {
            // IP is the address the instruction was decoded at.
            return ExtractionResult.Succeeded(instr.IP);
        }

        /// <summary>
        /// Extracts the next instruction address (IP + length).
        /// </summary>
        /// <param name="instr">The instruction to extract from.</param>
        /// <returns>Extraction result with next instruction address.</returns>
        public static ExtractionResult ExtractNextInstructionAddress(Instruction instr)
        {
            // NextIP is IP plus the encoded length, e.g. a 7-byte instruction at 0x1000 gives
            // 0x1007.
            return ExtractionResult.Succeeded(instr.NextIP);
        }
    }
}
