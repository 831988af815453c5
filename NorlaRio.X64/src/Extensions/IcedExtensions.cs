using Iced.Intel;
using System;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.X64.Extensions
{
    public static class IcedExtensions
    {
        /// <summary>
        /// Registers that are not 16, 32 or 64-bit general-purpose are skipped, and pop skips the
        /// same ones, so push and pop stay balanced.
        /// </summary>
        public static void push(this Assembler asm, Register register)
        {
            if (register.IsGPR16())
            {
                asm.push(new AssemblerRegister16(register));
            }
            else if (register.IsGPR32())
            {
                asm.push(new AssemblerRegister32(register));
            }
            else if (register.IsGPR64())
            {
                asm.push(new AssemblerRegister64(register));
            }
        }

        public static void pop(this Assembler asm, Register register)
        {
            if (register.IsGPR16())
            {
                asm.pop(new AssemblerRegister16(register));
            }
            else if (register.IsGPR32())
            {
                asm.pop(new AssemblerRegister32(register));
            }
            else if (register.IsGPR64())
            {
                asm.pop(new AssemblerRegister64(register));
            }
        }

        public static IDisposable Preserve(this Assembler asm, params Register[] regs)
        {
            foreach (var reg in regs)
            {
                asm.push(reg);
            }

            return new DisposableAction(() =>
            {
                // Pops run in reverse push order so each register gets back its own value.
                for (int i = regs.Length - 1; i >= 0; i--)
                {
                    asm.pop(regs[i]);
                }
            });
        }

        /// <summary>
        /// pushfq plus seven pushes adds 64 bytes, a multiple of 16, so rsp alignment parity is
        /// unchanged inside the scope.
        /// </summary>
        public static IDisposable PreserveVolatile(this Assembler asm)
        {
            asm.pushfq();
            var scope = asm.Preserve(rax, rcx, rdx, r8, r9, r10, r11);
            return new DisposableAction(() =>
            {
                // Flags were pushed first, so registers must be popped before popfq to keep the
                // stack order matched.
                scope.Dispose();
                asm.popfq();
            });
        }

        /// <summary>
        /// The padding keeps the reserved size a multiple of 16, so the call is aligned only if rsp
        /// was already 16-byte aligned here. For example, 5 args give 32 + 8 = 40, padded to 48; 6
        /// args give 32 + 16 = 48 with no padding.
        /// </summary>
        public static void SafeCall(this Assembler asm, nint functionPtr, int argCount = 0)
        {
            // x64 calling convention requires shadow space
            int shadowSpace = 32;

            // Stack argument space (if more than 4 args)
            int stackArgs = Math.Max(0, argCount - 4) * 8;

            // Alignment padding (ensure stack is 16-byte aligned before call)
            int totalSpace = shadowSpace + stackArgs;
            if (totalSpace % 16 != 0)
            {
                totalSpace += 8; // add padding for alignment
            }

            asm.sub(rsp, totalSpace);
            // rax is overwritten to hold the target, so it cannot carry an argument or a live
            // value across this call.
            asm.mov(rax, (ulong)functionPtr);
            asm.call(rax);
            asm.add(rsp, totalSpace);
        }

        /// <summary>
        /// Adds instructions decoded elsewhere so that they still reach their original absolute
        /// targets wherever the code is assembled. The BlockEncoder behind Assemble re-encodes
        /// branches and RIP-relative operands at the new RIP; it widens a branch whose target is out
        /// of reach (a short jcc to a near one, or to a jcc over a jump through a 64-bit slot), and
        /// a branch to another instruction of the same block lands on its copy, as IPs are kept.
        /// A RIP-relative operand it cannot carry past +/-2 GB, so lea r64 and the mov r64/r32 loads
        /// are made absolute here; any other one out of reach makes Assemble throw.
        /// </summary>
        public static void AddInstructions(this Assembler asm, ReadOnlySpan<Instruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                if (!instruction.IsIPRelativeMemoryOperand
                    || instruction.Code is not (Code.Lea_r64_m or Code.Mov_r64_rm64 or Code.Mov_r32_rm32))
                {
                    asm.AddInstruction(instruction);
                    continue;
                }

                var fullRegister = instruction.Op0Register.GetFullRegister();
                // The first replacement keeps the IP, so a branch to the original lands on it.
                var loadAddress = Instruction.Create(Code.Mov_r64_imm64, fullRegister, instruction.IPRelativeMemoryAddress);
                loadAddress.IP = instruction.IP;
                asm.AddInstruction(loadAddress);
                if (instruction.Code != Code.Lea_r64_m)
                    asm.AddInstruction(Instruction.Create(instruction.Code, instruction.Op0Register, new MemoryOperand(fullRegister)));
            }
        }

        public static Instruction[] CloneInstructionsWithoutIP(this ReadOnlySpan<Instruction> instructions)
        {
            if (instructions.IsEmpty) return Array.Empty<Instruction>();

            var clonedInstructions = new Instruction[instructions.Length];
            for (int i = 0; i < instructions.Length; i++)
            {
                // Instruction is a struct, so this copy can be changed without touching the source
                // span.
                Instruction clone = instructions[i];
                clone.IP = 0;
                clonedInstructions[i] = clone;
            }

            return clonedInstructions;
        }

        public static void ZeroInstructionsNextIP(this Instruction[] instructions)
        {
            for (int i = 0; i < instructions.Length; i++)
            {
                instructions[i].NextIP = 0;
            }
        }

        public static void ZeroInstructionsIP(this Instruction[] instructions)
        {
            for (int i = 0; i < instructions.Length; i++)
            {
                instructions[i].IP = 0;
            }
        }

        public static bool IsUnconditionalBranch(this Instruction instruction)
        {
            return instruction.Mnemonic == Mnemonic.Jmp;
        }

        public static bool IsRet(this Instruction instruction)
        {
            // Interrupt returns and user/supervisor event returns count as returns too.
            return instruction.Mnemonic == Mnemonic.Iret
                || instruction.Mnemonic == Mnemonic.Ret
                || instruction.Mnemonic == Mnemonic.Retf
                || instruction.Mnemonic == Mnemonic.Erets
                || instruction.Mnemonic == Mnemonic.Eretu;
        }

        public static bool IsCall(this Instruction instruction)
        {
            return instruction.Mnemonic == Mnemonic.Call;
        }

        /// <summary>
        /// Registers are compared by exact value, so rax does not match eax. A memory operand
        /// matches on its base or index register.
        /// </summary>
        public static bool HasMemoryRegisterInAnyOperand(this Instruction instruction, Register register)
        {
            for (int i = 0; i < instruction.OpCount; i++)
            {
                OpKind opKind = instruction.GetOpKind(i);
                if (opKind == OpKind.Register && instruction.GetOpRegister(i) == register)
                    return true;
                if (opKind == OpKind.Memory)
                {
                    // Check if the register is used as a base or index in memory operands
                    if (instruction.MemoryBase == register || instruction.MemoryIndex == register)
                        return true;
                }
            }
            return false;
        }

        private class DisposableAction : IDisposable
        {
            private readonly Action action;
            public DisposableAction(Action action) => this.action = action;

            public void Dispose() => action.Invoke();
        }
    }
}
