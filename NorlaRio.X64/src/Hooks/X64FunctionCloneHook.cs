using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Core.Logging;
using NorlaRio.Core.Memory;
using NorlaRio.Core.Platform;
using NorlaRio.X64.Assembly;
using NorlaRio.X64.Extensions;
using static Iced.Intel.AssemblerRegisters;

namespace NorlaRio.X64.Hooks;

/// <summary>
/// Runs a function from a patched copy: the copy holds every instruction of the function, with the
/// code of a <see cref="FunctionClonePatch"/> in front of each instruction its predicate picks, and
/// the function's entry jumps to the copy while the hook is enabled.
/// </summary>
public sealed class X64FunctionCloneHook : IHook, IDisposable
{
    private readonly ulong _address;
    private readonly IEnumerable<FunctionClonePatch> _patches;
    private readonly ILogger _logger;
    private readonly FunctionScanOptions? _scanOptions;
    private byte[] _originalBytes = Array.Empty<byte>();
    private nint _clone;
    private bool _enabled;

    public X64FunctionCloneHook(ulong address, IEnumerable<FunctionClonePatch> patches, ILogger logger, FunctionScanOptions? scanOptions, string name)
    {
        _address = address;
        _patches = patches;
        _logger = logger;
        _scanOptions = scanOptions;
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// Disassembles the function and assembles its patched copy into the pool. Branches between
    /// instructions of the function land in the copy; a branch to a patched instruction lands on
    /// the patch's code, so the patch runs on every pass.
    /// </summary>
    public void Compile()
    {
        var function = FunctionBoundary.Disassemble(_address, _scanOptions, _logger);
        _logger.CloneHookDisassembledInstructions(Name, function.Instructions.Count, function.ByteLength, _address);

        var patches = _patches.ToArray();
        var asm = new Assembler(64);
        var sites = new Dictionary<ulong, (FunctionClonePatch Patch, Label Label)>();
        foreach (var instruction in function.Instructions)
        {
            var patch = patches.FirstOrDefault(p => p.Predicate(instruction));
            if (patch != null)
                sites[instruction.IP] = (patch, asm.CreateLabel());
        }

        int redZone = PlatformInfo.RedZoneSize;
        var islands = new List<(ulong OriginalIP, int First, int End, bool Suppress)>();
        foreach (var original in function.Instructions)
        {
            var copy = original;
            if (copy.Op0Kind == OpKind.NearBranch64 && sites.TryGetValue(copy.NearBranch64, out var target))
                copy.NearBranch64 = target.Label.Id;

            bool suppress = false;
            if (sites.TryGetValue(original.IP, out var site))
            {
                var label = site.Label;
                asm.Label(ref label);
                int first = asm.Instructions.Count;
                // lea leaves the flags alone; the red zone is stepped over before pushfq so data the
                // function keeps below rsp survives. The patch's code runs with rsp lowered by both.
                if (site.Patch.PreserveFlags)
                {
                    if (redZone != 0) asm.lea(rsp, __[rsp - redZone]);
                    asm.pushfq();
                }
                site.Patch.Generator(asm, original, ref suppress);
                if (site.Patch.PreserveFlags)
                {
                    asm.popfq();
                    if (redZone != 0) asm.lea(rsp, __[rsp + redZone]);
                }
                islands.Add((original.IP, first, asm.Instructions.Count, suppress));
            }

            if (!suppress)
                asm.AddInstructions(new ReadOnlySpan<Instruction>(in copy));
        }

        int estimate = function.ByteLength * 2;
        _clone = X64InlineHook.AssembleInPool(asm, estimate, out var result, out int length);
        _logger.CloneStubAllocated(Name, (ulong)_clone, Math.Max(estimate, length), _address);
        var offsets = result.Result[0].NewInstructionOffsets;
        foreach (var island in islands)
        {
            uint end = island.End < offsets.Length ? offsets[island.End] : (uint)length;
            _logger.CloneHookPatchIslandCreated(Name, island.OriginalIP, (ulong)_clone + offsets[island.First], (int)(end - offsets[island.First]), island.Suppress);
        }
        _logger.CloneStubWritten(Name, length);

        _originalBytes = new byte[function.ByteLength >= X64InlineHook.AbsoluteJumpSize ? X64InlineHook.AbsoluteJumpSize : X64InlineHook.NearJumpSize];
        Marshal.Copy((IntPtr)(long)_address, _originalBytes, 0, _originalBytes.Length);
    }

    /// <summary>Sends the function's entry to the copy: FF 25 when the function has 14 bytes, else E9 rel32.</summary>
    public void Enable()
    {
        if (_clone == 0)
            throw new InvalidOperationException($"[{Name}] Compile must run before Enable.");
        if (_enabled)
            return;

        try
        {
            CodePatch.Write(_address, X64InlineHook.BuildJump(_address, (ulong)_clone, _originalBytes.Length == X64InlineHook.AbsoluteJumpSize, _originalBytes.Length));
        }
        catch
        {
            _logger.CloneHookFailedToEnable(Name, _address, (ulong)_clone);
            throw;
        }
        _enabled = true;
        _logger.CloneHookEnabled(Name, _address, (ulong)_clone);
    }

    public void Disable()
    {
        if (!_enabled)
            return;

        CodePatch.Write(_address, _originalBytes);
        _enabled = false;
        _logger.CloneHookDisabled(Name, _address);
    }

    public void Dispose()
    {
        Disable();
        if (_clone != 0)
            MmapMemoryManager.Instance.Free(_clone);
        _clone = 0;
    }
}
