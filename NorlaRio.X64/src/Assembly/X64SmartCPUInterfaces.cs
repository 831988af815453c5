using Iced.Intel;
using NorlaRio.Core.Memory;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NorlaRio.X64.Assembly
{
    /// <summary>
    /// Represents the flags of the x64 smart CPU context.
    /// </summary>
    [Flags]
    public enum X64SmartCPUContextRegs
    {
        /// <summary>
        /// One bit per saved item, so masks combine with | and are tested with &amp;.
        /// </summary>
        None = 0,

        /// <summary>
        /// Bit positions follow this enum's own order, not the x86 register encoding, where RCX is
        /// 1 and RBX is 3. Do not convert between the two by shifting.
        /// </summary>
        RAX = 1 << 0,
        RBX = 1 << 1,
        RCX = 1 << 2,
        RDX = 1 << 3,

        RSI = 1 << 4,
        RDI = 1 << 5,

        RBP = 1 << 6,
        RSP = 1 << 7,

        /// <summary>
        /// R8 to R15 take bits 8 to 15, e.g. R12 is 1 &lt;&lt; 12 = 0x1000.
        /// </summary>
        R8 = 1 << 8,
        R9 = 1 << 9,
        R10 = 1 << 10,
        R11 = 1 << 11,
        R12 = 1 << 12,
        R13 = 1 << 13,
        R14 = 1 << 14,
        R15 = 1 << 15,

        /// <summary>
        /// Bit 16 covers the flags register and sits above every general-purpose register bit.
        /// </summary>
        Flags = 1 << 16,

        /// <summary>
        /// The four integer argument registers of the Microsoft x64 calling convention, in order
        /// RCX, RDX, R8, R9. Value: 4 + 8 + 0x100 + 0x200 = 0x30C.
        /// </summary>
        Arguments = RCX | RDX | R8 | R9,
        
        /// <summary>
        /// The caller-saved integer registers of that convention, which a callee may change without
        /// restoring. Value 0xF0D; Flags is not included.
        /// </summary>
        Volatile = RAX | RCX | RDX | R8 | R9 | R10 | R11,

        /// <summary>
        /// Bits 0 to 16 all set, giving 0x1FFFF. A new member must be added here by hand.
        /// </summary>
        All = RAX | RBX | RCX | RDX |
              RSI | RDI |
              RBP | RSP |
              R8 | R9 | R10 | R11 | R12 | R13 | R14 | R15 |
              Flags
    }
}
namespace NorlaRio.X64.Hooks
{ 
    /// <summary>
    /// Delegate for inline assembly patch generation.
    /// </summary>
    public delegate void AssemblyPatchGenerator(Assembler asm, ulong address);

    /// <summary>
    /// Delegate for inline hook generation with decoded instruction and fallthrough target.
    /// Generator controls whether to emit original instructions and where to jump after.
    /// </summary>
    public delegate void InlineHookGenerator(
        Assembler asm,
        ReadOnlySpan<Instruction> instructions,
        ulong returnAddress
    );

    /// <summary>
    /// Predicate used to decide whether a function clone should receive a custom patch.
    /// </summary>
    public delegate bool FunctionClonePatchPredicate(Instruction instruction);

    /// <summary>
    /// Custom patch generator for a function clone.
    /// Set suppressOriginal to true to omit the original instruction and jump structure.
    /// </summary>
    public delegate void FunctionClonePatchSite(
        Assembler asm,
        Instruction original,
        ref bool suppressOriginal
    );
}
namespace NorlaRio.X64.Hooks.Transaction
{
    /// <summary>
    /// Represents the state of a transaction.
    /// </summary>
    public enum TransactionState
    {
        /// <summary>
        /// Transaction is being built to change values.
        /// </summary>
        Building,

        /// <summary>
        /// Transaction is being committed.
        /// </summary>
        Committing,

        /// <summary>
        /// Transaction is committed.
        /// </summary>
        Committed,

        /// <summary>
        /// Transaction is rolled back.
        /// </summary>
        RolledBack
    }
}
namespace NorlaRio.X64.Assembly
{
    /// <summary>
    /// The calling-convention attribute only matters on 32-bit x86. On x64 there is one native
    /// convention, so Cdecl does not change how the hook is called.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ContextHookDelegate(NativePointer<X64SmartCPUContext> context);
}
namespace NorlaRio.X64.Assembly
{
    /// <summary>
    /// How a function's real end address is detected when given an explicitly
    /// large <see cref="InstructionWalker.InstructionWalkerConfig.EndAddressExclusive"/> ceiling.
    /// </summary>
    public enum FunctionEndDetection
    {
        /// <summary>Stop at the first INT3 instruction (CC at instruction start).</summary>
        FirstInt3,

        /// <summary>Stop after a control-flow terminator (ret/jmp/noreturn call) that is
        /// reachable from the function's first instruction — handles functions
        /// that carry interior INT3 padding runs that confuse <see cref="FirstInt3"/>.</summary>
        ReachableTerminator
    }
}
namespace NorlaRio.X64.Assembly.InstructionWalker
{
    /// <summary>
    /// Represents an instruction walker start mode.
    /// </summary>
    public enum InstructionWalkerStartMode
    {
        /// <summary>
        /// Start from the beginning of the instruction stream.
        /// </summary>
        Begin,

        /// <summary>
        /// Start from the end of the instruction stream.
        /// </summary>
        End
    }
}
namespace NorlaRio.X64.Assembly.Stateful
{
    /// <summary>
    /// Represents a value site independent of its value type.
    /// Carries whatever a registry or consumer needs without knowing the type,
    /// such as counting overrides or clearing the owners a consumer put there.
    /// </summary>
    public interface IAssemblyValueSite : IDisposable
    {
        /// <summary>
        /// Gets the original instruction address patched by this site.
        /// </summary>
        nint InstructionAddress { get; }

        /// <summary>
        /// Gets a site description for diagnostics.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the number of overrides currently held.
        /// </summary>
        int OverrideCount { get; }

        /// <summary>
        /// Removes every override pushed by the given owner.
        /// This is what lets a consumer clean up after itself without touching
        /// the overrides another party holds on the same site.
        /// </summary>
        /// <param name="owner">Owning party.</param>
        /// <returns>True when the owner had any override registered.</returns>
        bool ClearOverrides(object owner);

        /// <summary>
        /// Removes every override and every LIFO pop, restoring the captured original.
        /// </summary>
        void RestoreOriginal();

        /// <summary>
        /// Describes the current overrides (priority, value, reason, owner), highest priority first.
        /// </summary>
        IReadOnlyList<string> DescribeOverrides();

        /// <summary>
        /// Unwinds one LIFO pop step. When the stack empties, the override layer is preserved.
        /// </summary>
        void Pop();
    }

    /// <summary>
    /// Represents a typed assembly value site.
    /// Structurally the same as the other states in this library: an override layer
    /// computed on top of an LIFO pop stack, on top of the captured original bytes,
    /// all patched into unmanaged code so managed and native callers see the same value.
    /// </summary>
    /// <typeparam name="T">Unmanaged value type patched at the site.</typeparam>
    public interface IAssemblyValueSite<T> : IAssemblyValueSite where T : unmanaged
    {
        /// <summary>
        /// Gets the original value captured before any override was applied.
        /// </summary>
        T OriginalValue { get; }

        /// <summary>
        /// Gets the currently patched value.
        /// </summary>
        T CurrentValue { get; }

        /// <summary>
        /// Gets the current value as requested by the site implementation.
        /// </summary>
        /// <returns>Current value.</returns>
        T GetValue();

        /// <summary>
        /// Registers an override at the given priority. The highest priority wins.
        /// Equal priority goes to whoever registered later. The returned scope
        /// names this override for diagnostics: logging or disposing it addresses
        /// a version token, not this site's priority number.
        /// </summary>
        /// <param name="owner">Owning party; any reference, typically the consumer instance.</param>
        /// <param name="value">Value to override with.</param>
        /// <param name="priority">Resolution priority; higher wins.</param>
        /// <param name="reason">Optional human-readable note for diagnostics.</param>
        /// <returns>A disposable scope that removes the override when disposed.</returns>
        AssemblyValueOverrideScope SetOverride(object owner, T value, int priority = 0, string? reason = null);

        /// <summary>
        /// Replaces the override layer with a single factory-priority override.
        /// Other owners' overrides are removed, so prefer per-consumer overrides
        /// when several parties patch the same site.
        /// </summary>
        /// <param name="value">Value written at factory priority.</param>
        void SetValue(T value);

        /// <summary>
        /// Pushes the current patch state and writes a new value.
        /// </summary>
        /// <param name="value">Value to write.</param>
        void Push(T value);

        /// <summary>
        /// Pops one LIFO state and applies the previous patch state.
        /// </summary>
        /// <returns>Value after the pop.</returns>
        new T Pop();

        /// <summary>
        /// Raised after the resolved value changes.
        /// </summary>
        event Action<T>? ValueChanged;
    }
}
