namespace NorlaRio.X64.Hooks.Context;

using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Extensions;

/// <summary>
/// Helpers for building the stub of a context hook:
/// a guarded <see cref="ContextHookDelegate"/> (callback error policy) and an
/// <see cref="InlineHookGenerator"/> (overwritten instructions placed before or after the typed context call).
/// </summary>
public static class ContextStub
{
  /// <summary>
  /// Guards the callback per <see cref="ContextHookOptions.ErrorMode"/>:
  /// Throw — passes through as is, Recover — logs and calls <see cref="ContextHookOptions.RecoveryAction"/>
  /// on the pre-callback registers, Ignore — logs and returns the register values unchanged.
  /// </summary>
  public static unsafe ContextHookDelegate Guard(ContextHookDelegate callback, ContextHookOptions options, ulong hookAddress, ILogger logger, string? name = null)
  {
    // In Throw mode the callback is returned unwrapped, so its exceptions reach the caller without
    // being logged.
    if (options.ErrorMode == CallbackErrorMode.Throw) return callback;
    var displayName = name ?? $"0x{hookAddress:X16}";
    // These are copied into locals so the closure holds only these values and not the options
    // object.
    var mode = options.ErrorMode;
    var recovery = options.RecoveryAction;
    return context =>
    {
      // A copy taken before the callback, so a callback that throws leaves none of its writes behind.
      var saved = *context.Pointer;
      try
      {
        callback(context);
      }
      catch (Exception exception)
      {
        *context.Pointer = saved;
        logger.LogError(exception, "[{Name}] unhandled exception in context hook callback at 0x{HookAddress:X16}. Registers keep their pre-callback values.", displayName, hookAddress);
        // Recover without a RecoveryAction only logs, which is the same as Ignore.
        if (mode == CallbackErrorMode.Recover && recovery != null)
          try
          {
            recovery(context, exception);
          }
          catch (Exception recoveryError)
          {
            // A failing recovery action is logged and swallowed, so it never escapes the hook.
            logger.LogError(recoveryError, "[{Name}] exception in recovery action for context hook at 0x{HookAddress:X16}.", displayName, hookAddress);
          }
      }
    };
  }

  /// <summary>Builds the stub (hook generator) for a context hook: pin callback, then the overwritten instructions before or after the typed context call per <see cref="ContextHookOptions.Placement"/>.</summary>
  public static InlineHookGenerator CreateGenerator(X64InlineHook hook, ContextHookDelegate callback, ContextHookOptions options)
    => new((asm, original, returnAddress) =>
    {
      var callbackAddress = hook.PinDelegate(callback);
      // The selector sees the instructions as an array, and its result is materialized so the
      // emitted list is fixed.
      var originalInstructions = options.InstructionSelector == null ? original.ToArray() : options.InstructionSelector(original.ToArray()).ToArray();
      if (options.Placement == OverwrittenInstructionPlacement.BeforeCallback)
        asm.AddInstructions(originalInstructions);
      // Only one of the two placement checks can match, so the copied instructions are emitted
      // exactly once.
      ContextAssemblyGenerator.Generate(asm, callbackAddress, options.Registers);
      if (options.Placement == OverwrittenInstructionPlacement.AfterCallback)
        asm.AddInstructions(originalInstructions);
    });
}
