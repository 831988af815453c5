using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Extensions;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.X64.Hooks;

/// <summary>
/// The process's shared x64 backend: detours built on <see cref="X64InlineHook"/>.
/// </summary>
public sealed class X64HookBackend : IHookBackend
{
    private const int DetourHookSize = X64InlineHook.AbsoluteJumpSize;

    private X64HookBackend()
    {
    }

    public static X64HookBackend Shared { get; } = new();

    public IDetour<TFunction> CreateDetour<TFunction>(ref DetourRequest<TFunction> request) where TFunction : Delegate
    {
        if (request.Callback is null)
            throw new ArgumentException("The detour has no callback.", nameof(request));

        return new X64Detour<TFunction>(request.TargetAddress, request.Callback, request.IntermediaryFactory,
            request.Logger ?? NullLogger.Instance, request.Name ?? $"detour@0x{request.TargetAddress:X16}");
    }

    /// <summary>
    /// The target's entry jumps to the callback (through the intermediary when given);
    /// <see cref="Original"/> is a trampoline that runs the overwritten instructions and jumps back.
    /// </summary>
    private sealed class X64Detour<TFunction> : IDetour<TFunction>, IDisposable where TFunction : Delegate
    {
        private readonly X64InlineHook _hook;
        private ExecutableFunction? _trampoline;

        public X64Detour(ulong targetAddress, TFunction callback, IDetourIntermediaryFactory? intermediaryFactory,
                         ILogger logger, string name)
        {
            _hook = new X64InlineHook(targetAddress, DetourHookSize, logger, name);
            try
            {
                ulong destination = (ulong)_hook.PinDelegate(callback);
                if (intermediaryFactory is not null)
                    destination = intermediaryFactory.CreateIntermediary(targetAddress, destination);

                _hook.Generate((asm, instructions, returnAddress) =>
                {
                    var overwritten = instructions.ToArray();
                    _trampoline = ExecutableFunction.Create(trampoline =>
                    {
                        trampoline.AddInstructions(overwritten);
                        trampoline.jmp(returnAddress);
                    });

                    var slot = asm.CreateLabel();
                    asm.jmp(__qword_ptr[slot]);
                    asm.Label(ref slot);
                    asm.dq(destination);
                });
                Original = _trampoline!.GetDelegate<TFunction>();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public string Name => _hook.Name;

        public TFunction Original { get; } = null!;

        public void Enable() => _hook.Enable();

        public void Disable() => _hook.Disable();

        public void Dispose()
        {
            _hook.Dispose();
            _trampoline?.Dispose();
            _trampoline = null;
        }
    }
}
