namespace NorlaRio.X64.Hooks.Context;

using System;
using System.Collections.Generic;
using Iced.Intel;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Core.Memory;
using NorlaRio.X64.Assembly;

/// <summary>
/// Configuration for <see cref="X64ContextHook.HookContext(ulong, ContextHookDelegate, ContextHookOptions?)"/>.
/// </summary>
public sealed record ContextHookOptions
{
  /// <summary>BitFlags of register groups to spill.</summary>
  public X64SmartCPUContextRegs Registers { get; init; } = X64SmartCPUContextRegs.All;

  /// <summary>
  /// Size of the hook patch in bytes (default 14 for absolute jump).
  /// </summary>
  public int HookSize { get; init; } = X64InlineHook.AbsoluteJumpSize;

  /// <summary>
  /// Optional instruction processor:
  /// it receives source instructions and returns instructions to place in the trampoline.
  /// Null means instructions are copied as-is.
  /// </summary>
  public Func<IReadOnlyList<Instruction>, IEnumerable<Instruction>>? InstructionSelector { get; init; }

  /// <summary>Callback error handling mode. Default - Ignore (the exception is logged and swallowed).</summary>
  public CallbackErrorMode ErrorMode { get; init; } = CallbackErrorMode.Ignore;

  /// <summary>Recovery action for ErrorMode.Recover: receives target context and exception.</summary>
  public Action<NativePointer<X64SmartCPUContext>, Exception>? RecoveryAction { get; init; }

  /// <summary>
  /// Where the overwritten instructions are placed relative to the typed callback invocation
  /// (see <see cref="InlineHookGenerator"/>).
  /// Default — <see cref="OverwrittenInstructionPlacement.AfterCallback"/>; use
  /// <see cref="OverwrittenInstructionPlacement.BeforeCallback"/> to run them before the callback.
  /// </summary>
  public OverwrittenInstructionPlacement Placement { get; init; } = OverwrittenInstructionPlacement.AfterCallback;

  /// <summary>
  /// Options are init-only, so this shared instance cannot be changed. Derive variants with a
  /// with-expression. It spills all register groups, patches 14 bytes, logs and swallows callback
  /// errors, and runs the copied instructions after the callback.
  /// </summary>
  public static ContextHookOptions Default { get; } = new ContextHookOptions();
}
