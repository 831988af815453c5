using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Core.Logging;
using NorlaRio.Core.Memory;
using NorlaRio.X64.Assembly;

namespace NorlaRio.X64.Hooks;

/// <summary>
/// Sends the code at an address to a stub built by an <see cref="InlineHookGenerator"/>; the stub
/// ends with a jump back to the first byte after the overwritten instructions.
/// </summary>
/// <remarks>
/// The generator decides whether and where the overwritten instructions run: it receives them and
/// emits them itself, e.g. with <c>asm.AddInstructions(instructions)</c>.
/// </remarks>
public sealed class X64InlineHook : IHook, IDisposable
{
    internal const int AbsoluteJumpSize = 14;
    internal const int NearJumpSize = 5;
    private const byte Nop = 0x90;

    private readonly ulong _address;
    private readonly int _hookSize;
    private readonly ILogger _logger;
    private readonly List<Delegate> _pinned = new();
    private byte[] _originalBytes = Array.Empty<byte>();
    private nint _stub;
    private bool _enabled;

    public X64InlineHook(ulong address, int hookSize, ILogger logger, string name)
    {
        _address = address;
        _hookSize = hookSize;
        _logger = logger;
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// Builds the stub: the generator's code, then a jump back to the first byte after the whole
    /// instructions that cover the hook size.
    /// </summary>
    public void Generate(InlineHookGenerator generator)
    {
        var instructions = new List<Instruction>();
        ulong returnAddress = _address;
        while (returnAddress < _address + (ulong)_hookSize)
        {
            if (!AssemblyUtil.TryDecode(returnAddress, out var instruction))
                throw new InvalidOperationException($"[{Name}] could not decode the instruction at 0x{returnAddress:X16}.");
            instructions.Add(instruction);
            returnAddress = instruction.NextIP;
        }

        var asm = new Assembler(64);
        generator(asm, CollectionsMarshal.AsSpan(instructions), returnAddress);
        asm.jmp(returnAddress);
        _stub = AssembleInPool(asm, 0x100, out _, out int length);

        _originalBytes = new byte[returnAddress - _address];
        Marshal.Copy((IntPtr)(long)_address, _originalBytes, 0, _originalBytes.Length);
        _logger.InlineHookStubCompiled(Name, (ulong)_stub, length, _address);
    }

    /// <summary>Keeps <paramref name="callback"/> alive for the hook's life and returns its native address.</summary>
    public nint PinDelegate(Delegate callback)
    {
        _pinned.Add(callback);
        return Marshal.GetFunctionPointerForDelegate(callback);
    }

    /// <summary>
    /// Writes the jump to the stub: FF 25 with the absolute address for a hook size of 14 bytes or
    /// more, else E9 rel32, which needs the stub within +/-2 GB. The rest of the covered bytes
    /// become NOP.
    /// </summary>
    public void Enable()
    {
        if (_stub == 0)
            throw new InvalidOperationException($"[{Name}] Generate must run before Enable.");
        if (_enabled)
            return;

        CodePatch.Write(_address, BuildJump(_address, (ulong)_stub, _hookSize >= AbsoluteJumpSize, _originalBytes.Length));
        _enabled = true;
        _logger.InlineHookEnabled(Name, _address, (ulong)_stub);
    }

    public void Disable()
    {
        if (!_enabled)
            return;

        CodePatch.Write(_address, _originalBytes);
        _enabled = false;
        _logger.InlineHookDisabled(Name, _address);
    }

    public void Dispose()
    {
        Disable();
        if (_stub != 0)
            MmapMemoryManager.Instance.Free(_stub);
        _stub = 0;
        _pinned.Clear();
    }

    /// <summary>
    /// A jump from <paramref name="from"/> to <paramref name="to"/> padded with NOP to
    /// <paramref name="length"/> bytes: <c>jmp [rip+0]</c> followed by the address when
    /// <paramref name="absolute"/>, else E9 rel32, which throws when the target is out of reach.
    /// </summary>
    internal static byte[] BuildJump(ulong from, ulong to, bool absolute, int length)
    {
        var bytes = new byte[length];
        Array.Fill(bytes, Nop);
        if (absolute)
        {
            bytes[0] = 0xFF;
            bytes[1] = 0x25;
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(2), 0);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(6), to);
            return bytes;
        }

        long displacement = (long)(to - (from + NearJumpSize));
        if (displacement is < int.MinValue or > int.MaxValue)
            throw new InvalidOperationException($"0x{to:X16} is out of rel32 reach of the jump at 0x{from:X16}.");
        bytes[0] = 0xE9;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(1), (int)displacement);
        return bytes;
    }

    /// <summary>
    /// Assembles <paramref name="asm"/> into a block of the pool. The length depends on where the
    /// code lands (a branch out of reach takes a longer form), so a block that turns out too small is
    /// traded for one of the length just assembled.
    /// </summary>
    internal static nint AssembleInPool(Assembler asm, int size, out AssemblerResult result, out int length)
    {
        while (true)
        {
            nint block = MmapMemoryManager.Instance.Allocate((ulong)size);
            var code = new MemoryStream();
            try
            {
                result = asm.Assemble(new StreamCodeWriter(code), (ulong)block, BlockEncoderOptions.ReturnNewInstructionOffsets);
            }
            catch
            {
                MmapMemoryManager.Instance.Free(block);
                throw;
            }

            length = (int)code.Length;
            if (length <= size)
            {
                // The pool is mapped read-write-execute, so the code is copied in without a
                // protection change, as ExecutableCode does.
                Marshal.Copy(code.GetBuffer(), 0, block, length);
                return block;
            }

            MmapMemoryManager.Instance.Free(block);
            size = length;
        }
    }
}
