namespace NorlaRio.X64.Hooks.Context;

using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.X64.Assembly;

/// <summary>
/// Installs context hooks: an inline hook whose stub hands the registers to a managed callback.
/// </summary>
public static class X64ContextHook
{
  /// <summary>Hooks <paramref name="address"/> with the guarded callback and enables the hook; dispose it to remove it.</summary>
  public static X64InlineHook HookContext(ulong address, ContextHookDelegate callback, ContextHookOptions? options = null)
  {
    options ??= ContextHookOptions.Default;
    var hook = new X64InlineHook(address, options.HookSize, NullLogger.Instance, $"0x{address:X16}");
    hook.Generate(ContextStub.CreateGenerator(hook, ContextStub.Guard(callback, options, address, NullLogger.Instance), options));
    hook.Enable();
    return hook;
  }
}
