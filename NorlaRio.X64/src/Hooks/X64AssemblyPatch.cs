using System;
using System.IO;
using System.Runtime.InteropServices;
using Iced.Intel;
using Microsoft.Extensions.Logging;
using NorlaRio.Abstractions.Hooks;
using NorlaRio.Core.Memory;

namespace NorlaRio.X64.Hooks;

/// <summary>
/// Replaces up to a fixed number of bytes at an address, in place, with code from an
/// <see cref="AssemblyPatchGenerator"/>; the bytes the code leaves free become NOP.
/// </summary>
public sealed class X64AssemblyPatch : IHook, IDisposable
{
    private const byte Nop = 0x90;

    private readonly ulong _address;
    private readonly int _maxByteCount;
    private readonly ILogger _logger;
    private byte[]? _patchBytes;
    private byte[] _originalBytes = Array.Empty<byte>();
    private bool _enabled;

    public X64AssemblyPatch(ulong address, int maxByteCount, ILogger logger, string name)
    {
        _address = address;
        _maxByteCount = maxByteCount;
        _logger = logger;
        Name = name;
    }

    public string Name { get; }

    /// <summary>Assembles the generator's code at the patch address; more than the maximum byte count is refused.</summary>
    public void Generate(AssemblyPatchGenerator generator)
    {
        var asm = new Assembler(64);
        generator(asm, _address);
        var code = new MemoryStream();
        asm.Assemble(new StreamCodeWriter(code), _address);
        if (code.Length > _maxByteCount)
            throw new InvalidOperationException($"[{Name}] the patch needs {code.Length} bytes, more than the {_maxByteCount} allowed.");

        _patchBytes = new byte[_maxByteCount];
        Array.Fill(_patchBytes, Nop);
        code.GetBuffer().AsSpan(0, (int)code.Length).CopyTo(_patchBytes);
        _originalBytes = new byte[_maxByteCount];
        Marshal.Copy((IntPtr)(long)_address, _originalBytes, 0, _maxByteCount);
    }

    public void Enable()
    {
        if (_patchBytes == null)
            throw new InvalidOperationException($"[{Name}] Generate must run before Enable.");
        if (_enabled)
            return;

        CodePatch.Write(_address, _patchBytes);
        _enabled = true;
        _logger.LogDebug("[{Name}] patch enabled at 0x{Address:X16}.", Name, _address);
    }

    public void Disable()
    {
        if (!_enabled)
            return;

        CodePatch.Write(_address, _originalBytes);
        _enabled = false;
        _logger.LogDebug("[{Name}] patch disabled at 0x{Address:X16}.", Name, _address);
    }

    public void Dispose() => Disable();
}
