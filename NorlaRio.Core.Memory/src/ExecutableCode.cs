using System;
using System.IO;
using System.Runtime.InteropServices;
using Iced.Intel;

namespace NorlaRio.Core.Memory;

/// <summary>
/// Where an executable block lands and how much of the pool it reserves.
/// </summary>
public sealed class ExecutableCodeLayout
{
    /// <summary>Default reservation: one page.</summary>
    public int ReservedSize { get; set; } = 4096;

    /// <summary>
    /// The block's address. The build step sees it only when the code is built as absolute;
    /// otherwise it is 0 during the build and set once the code is placed.
    /// </summary>
    public ulong Address { get; internal set; }
}

/// <summary>
/// Code assembled with Iced into a block of <see cref="MmapMemoryManager.Instance"/>. Dispose
/// returns the block to the pool.
/// </summary>
public abstract class ExecutableCode : IDisposable
{
    private bool _disposed;

    protected ExecutableCode(int bitness, bool buildIsAbsolute, Action<Assembler, ExecutableCodeLayout> build,
                             Action<ExecutableCodeLayout>? configure)
    {
        if (build is null)
            throw new ArgumentNullException(nameof(build));

        var layout = new ExecutableCodeLayout();
        configure?.Invoke(layout);
        if (layout.ReservedSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(configure), "The reserved size must be positive.");

        var block = MmapMemoryManager.Instance.Allocate((ulong)layout.ReservedSize);
        try
        {
            if (buildIsAbsolute)
                layout.Address = (ulong)block;

            var assembler = new Assembler(bitness);
            build(assembler, layout);
            layout.Address = (ulong)block;

            var code = new MemoryStream();
            assembler.Assemble(new StreamCodeWriter(code), layout.Address);
            if (code.Length > layout.ReservedSize)
                throw new InvalidOperationException(
                    $"The code needs {code.Length} bytes but only {layout.ReservedSize} are reserved.");
            Marshal.Copy(code.GetBuffer(), 0, block, (int)code.Length);
        }
        catch
        {
            MmapMemoryManager.Instance.Free(block);
            throw;
        }

        Address = block;
    }

    /// <summary>Entry point of the code.</summary>
    public nint Address { get; }

    /// <summary>A delegate that calls the code, of a non-generic delegate type.</summary>
    public TDelegate GetDelegate<TDelegate>() where TDelegate : Delegate
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(Address);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        MmapMemoryManager.Instance.Free(Address);
        GC.SuppressFinalize(this);
    }
}
