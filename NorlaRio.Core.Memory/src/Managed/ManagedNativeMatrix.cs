using System;
using System.Runtime.CompilerServices;

namespace NorlaRio.Core.Memory.Managed;

/// <summary>
/// Provides managed access to a 2D native matrix (like a grid or array of rows) in memory.
/// Supports versioning/temporal overrides by backing on the top of ManagedNativeArray.
/// </summary>
/// <typeparam name="T">The unmanaged type of items in the matrix.</typeparam>
public class ManagedNativeMatrix<T> : IDisposable where T : unmanaged
{
    private readonly ManagedNativeArray<T> _backingArray;
    /// <summary>
    /// Elements per row: x selects the row and y the column.
    /// </summary>
    private readonly int _width;

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedNativeMatrix{T}"/> class.
    /// </summary>
    /// <param name="baseAddress">The starting pointer address in memory.</param>
    /// <param name="totalItems">The total number of items in the matrix.</param>
    /// <param name="width">The width of the matrix (number of columns per row).</param>
    public unsafe ManagedNativeMatrix(void* baseAddress, int totalItems, int width)
    {
        // The matrix owns this array. GetBackingArray returns the same instance, so writes through
        // it share the same history.
        _backingArray = new ManagedNativeArray<T>(baseAddress, totalItems);
        _width = width;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedNativeMatrix{T}"/> class using an IntPtr address.
    /// </summary>
    public unsafe ManagedNativeMatrix(nint baseAddress, int totalItems, int width)
        : this((void*)baseAddress, totalItems, width)
    {
    }

    /// <summary>
    /// Gets the underlying backing array of this managed matrix.
    /// </summary>
    /// <returns>The ManagedNativeArray{T} instance.</returns>
    public ManagedNativeArray<T> GetBackingArray()
    {
        return _backingArray;
    }

    /// <summary>
    /// Clears all temporal overrides in the backing array.
    /// </summary>
    public void ClearOverrides()
    {
        _backingArray.ClearOverrides();
    }

    /// <summary>
    /// Completely resets the memory back to its original state.
    /// </summary>
    public void ResetToOriginal()
    {
        _backingArray.ResetToOriginal();
    }

    /// <summary>
    /// Calculates the flat index from 2D coordinates.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int GetIndex(int x, int y)
    {
        // Row-major layout. For example, width 10 and (2, 3) give 23. A y of width or more lands
        // in the next row. Flat indexes outside the total are ignored or read as default by the
        // backing array.
        return x * _width + y;
    }

    /// <summary>
    /// Gets the value at the specified x and y coordinates.
    /// </summary>
    public T GetValue(int x, int y)
    {
        return _backingArray.GetValue(GetIndex(x, y));
    }

    /// <summary>
    /// Sets the value at the specified x and y coordinates.
    /// </summary>
    public void SetValue(int x, int y, T value)
    {
        _backingArray.SetValue(GetIndex(x, y), value);
    }

    /// <summary>
    /// Pushes a new temporary (override) value at the specified coordinates.
    /// </summary>
    public void Push(int x, int y, T value)
    {
        _backingArray.Push(GetIndex(x, y), value);
    }

    /// <summary>
    /// Pops the temporary value at the specified coordinates, restoring its previous value.
    /// </summary>
    public T Pop(int x, int y)
    {
        return _backingArray.Pop(GetIndex(x, y));
    }

    /// <summary>
    /// Sets a permanent persistent base value at the specified coordinates.
    /// </summary>
    public void SetBase(int x, int y, T value)
    {
        _backingArray.SetBase(GetIndex(x, y), value);
    }

    /// <summary>
    /// Disposes the backing array, restoring its original values, and suppresses finalization.
    /// </summary>
    public void Dispose()
    {
        // Writes the originally captured values back to memory.
        _backingArray.Dispose();
        GC.SuppressFinalize(this);
    }
}
