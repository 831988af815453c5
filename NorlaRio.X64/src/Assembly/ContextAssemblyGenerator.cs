using System;
using Iced.Intel;
using NorlaRio.Core.Platform;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.X64.Assembly;

/// <summary>
/// When executed, this code will behave the same as the hooked code would, while also running the callback with a valid <see cref="X64SmartCPUContext"/>.
/// </summary>
internal static class ContextAssemblyGenerator
{
    // --- Memory Offsets (Relative to context buffer) ---
    private const int Offset_Rax = 0x00;
    /// <summary>
    /// These offsets must match the field order of X64SmartCPUContext, 8 bytes each.
    /// </summary>
    private const int Offset_Rbx = 0x08;
    private const int Offset_Rcx = 0x10;
    private const int Offset_Rdx = 0x18;
    private const int Offset_Rsi = 0x20;
    private const int Offset_Rdi = 0x28;
    private const int Offset_Rbp = 0x30;
    private const int Offset_Rsp = 0x38;
    private const int Offset_R8 = 0x40;
    private const int Offset_R9 = 0x48;
    private const int Offset_R10 = 0x50;
    private const int Offset_R11 = 0x58;
    private const int Offset_R12 = 0x60;
    private const int Offset_R13 = 0x68;
    private const int Offset_R14 = 0x70;
    private const int Offset_R15 = 0x78;
    private const int Offset_Flags = 0x80;
    /// <summary>
    /// 17 slots need 0x88 bytes; 0x90 keeps the allocation a multiple of 16.
    /// </summary>
    private const int ContextSize = 0x90;
    // Aligned slot holding the saved RSP while the callback runs.
    private const int SaveSlotSize = 16;

    /// <summary>
    /// Generates assembly to capture the full CPU state and execute a delegate.
    /// </summary>
    /// <param name="asm">The <see cref="Assembler"/> instance to write to.</param>
    /// <param name="fnCallback">Function pointer to a native-callable method that receives a pointer to the <see cref="X64SmartCPUContext"/>.</param>
    /// <param name="regs">Specifies which registers should be captured and made available in the <see cref="X64SmartCPUContext"/> struct.</param>
    public static void Generate(Assembler asm, nint fnCallback, X64SmartCPUContextRegs regs)
    {
        // The red zone is stepped over first, so the stub never overwrites data the hooked code
        // keeps below RSP.
        int redZone = PlatformInfo.RedZoneSize;
        // The Windows x64 convention requires 32 bytes of home space above the return address for
        // the callee.
        int winShadow = PlatformInfo.IsWindows ? 32 : 0;
        // The first integer argument goes in RCX on Windows and RDI elsewhere.
        AssemblerRegister64 ctxReg = PlatformInfo.IsWindows ? rcx : rdi;

        // lea moves RSP without touching the flags, which are saved only further down.
        if (redZone != 0) asm.lea(rsp, __[rsp - redZone]);
        asm.lea(rsp, __[rsp - ContextSize]); // Allocate Context

        // RAX is saved first because it is the scratch register for everything below.
        asm.mov(__qword_ptr[rsp + Offset_Rax], rax); // RAX is always saved. Also gets used as a temporary.

        // Save regs specified in regs
        if (regs.HasFlag(X64SmartCPUContextRegs.RBX)) asm.mov(__qword_ptr[rsp + Offset_Rbx], rbx);
        if (regs.HasFlag(X64SmartCPUContextRegs.RCX)) asm.mov(__qword_ptr[rsp + Offset_Rcx], rcx);
        if (regs.HasFlag(X64SmartCPUContextRegs.RDX)) asm.mov(__qword_ptr[rsp + Offset_Rdx], rdx);
        if (regs.HasFlag(X64SmartCPUContextRegs.RSI)) asm.mov(__qword_ptr[rsp + Offset_Rsi], rsi);
        if (regs.HasFlag(X64SmartCPUContextRegs.RDI)) asm.mov(__qword_ptr[rsp + Offset_Rdi], rdi);
        if (regs.HasFlag(X64SmartCPUContextRegs.RBP)) asm.mov(__qword_ptr[rsp + Offset_Rbp], rbp);
        // Adding back the context and red zone gives RSP as it was at hook entry.
        asm.lea(rax, __qword_ptr[rsp + (ContextSize + redZone)]); // Get the RSP before we allocated the Context
        asm.mov(__qword_ptr[rsp + Offset_Rsp], rax);

        bool haveRax = regs.HasFlag(X64SmartCPUContextRegs.RAX);

        if (regs.HasFlag(X64SmartCPUContextRegs.R8)) asm.mov(__qword_ptr[rsp + Offset_R8], r8);
        if (regs.HasFlag(X64SmartCPUContextRegs.R9)) asm.mov(__qword_ptr[rsp + Offset_R9], r9);
        if (regs.HasFlag(X64SmartCPUContextRegs.R10)) asm.mov(__qword_ptr[rsp + Offset_R10], r10);
        if (regs.HasFlag(X64SmartCPUContextRegs.R11)) asm.mov(__qword_ptr[rsp + Offset_R11], r11);
        if (regs.HasFlag(X64SmartCPUContextRegs.R12)) asm.mov(__qword_ptr[rsp + Offset_R12], r12);
        if (regs.HasFlag(X64SmartCPUContextRegs.R13)) asm.mov(__qword_ptr[rsp + Offset_R13], r13);
        if (regs.HasFlag(X64SmartCPUContextRegs.R14)) asm.mov(__qword_ptr[rsp + Offset_R14], r14);
        if (regs.HasFlag(X64SmartCPUContextRegs.R15)) asm.mov(__qword_ptr[rsp + Offset_R15], r15);

        if (regs.HasFlag(X64SmartCPUContextRegs.Flags))
        {
            asm.pushfq();
            asm.pop(rax);
            asm.mov(__qword_ptr[rsp + Offset_Flags], rax);
            // pushfq/pop overwrote RAX, so its original value is reloaded.
            asm.mov(rax, __qword_ptr[rsp + Offset_Rax]); // Update RAX with original value at the end
        }
        else if (!haveRax)
        {
            asm.mov(rax, __qword_ptr[rsp + Offset_Rax]); // Last reference of saved RAX, restore the original value
        }

        asm.mov(rax, rsp);                          // save RSP
        // The context pointer is the unaligned RSP, i.e. the start of the context block.
        asm.mov(ctxReg, rax);                       // set the ctx parameter before realigning
        // Rounding down to 16 and then call pushing 8 bytes gives the callee the alignment the ABI
        // expects.
        asm.and(rsp, -16);                          // align
        // Subtracting 16 keeps the alignment and reserves the slot that holds the pre-alignment
        // RSP.
        asm.sub(rsp, SaveSlotSize);                 // aligned slot for RSP save
        asm.mov(__qword_ptr[rsp], rax);             // save RSP
        // Home space goes below the saved-RSP slot, so the callee cannot overwrite it.
        if (winShadow != 0) asm.sub(rsp, winShadow);
        // An absolute call through RAX reaches any address; a rel32 call might not.
        asm.mov(rax, (ulong)fnCallback.ToInt64());
        asm.call(rax);
        if (winShadow != 0) asm.add(rsp, winShadow);
        // With the home space removed, RSP points at the slot holding the pre-alignment RSP.
        asm.mov(rsp, __qword_ptr[rsp]);             // restore RSP

        // Restore Context as needed
        if (regs.HasFlag(X64SmartCPUContextRegs.Flags))
        {
            // Restored registers are read back from the context, so changes the callback makes
            // there take effect.
            asm.mov(rax, __qword_ptr[rsp + Offset_Flags]);
            asm.push(rax);
            asm.popfq();
        }
        if (regs.HasFlag(X64SmartCPUContextRegs.R15)) asm.mov(r15, __qword_ptr[rsp + Offset_R15]);
        if (regs.HasFlag(X64SmartCPUContextRegs.R14)) asm.mov(r14, __qword_ptr[rsp + Offset_R14]);
        if (regs.HasFlag(X64SmartCPUContextRegs.R13)) asm.mov(r13, __qword_ptr[rsp + Offset_R13]);
        if (regs.HasFlag(X64SmartCPUContextRegs.R12)) asm.mov(r12, __qword_ptr[rsp + Offset_R12]);
        if (regs.HasFlag(X64SmartCPUContextRegs.R11)) asm.mov(r11, __qword_ptr[rsp + Offset_R11]);
        if (regs.HasFlag(X64SmartCPUContextRegs.R10)) asm.mov(r10, __qword_ptr[rsp + Offset_R10]);
        if (regs.HasFlag(X64SmartCPUContextRegs.R9)) asm.mov(r9, __qword_ptr[rsp + Offset_R9]);
        if (regs.HasFlag(X64SmartCPUContextRegs.R8)) asm.mov(r8, __qword_ptr[rsp + Offset_R8]);
        if (regs.HasFlag(X64SmartCPUContextRegs.RBP)) asm.mov(rbp, __qword_ptr[rsp + Offset_Rbp]);
        if (regs.HasFlag(X64SmartCPUContextRegs.RDI)) asm.mov(rdi, __qword_ptr[rsp + Offset_Rdi]);
        if (regs.HasFlag(X64SmartCPUContextRegs.RSI)) asm.mov(rsi, __qword_ptr[rsp + Offset_Rsi]);
        if (regs.HasFlag(X64SmartCPUContextRegs.RDX)) asm.mov(rdx, __qword_ptr[rsp + Offset_Rdx]);
        if (regs.HasFlag(X64SmartCPUContextRegs.RCX)) asm.mov(rcx, __qword_ptr[rsp + Offset_Rcx]);
        if (regs.HasFlag(X64SmartCPUContextRegs.RBX)) asm.mov(rbx, __qword_ptr[rsp + Offset_Rbx]);
        // RAX is restored last because it served as scratch until now.
        if (regs.HasFlag(X64SmartCPUContextRegs.RAX)) asm.mov(rax, __qword_ptr[rsp + Offset_Rax]);

        // Free allocated context and restore original RSP
        asm.lea(rsp, __[rsp + (ContextSize + redZone)]);
    }
}
