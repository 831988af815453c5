namespace NorlaRio.Core.Memory;

/// <summary>
/// A typed pointer as a value; it has the size and layout of one native pointer, so it crosses
/// into native code unchanged.
/// </summary>
public readonly unsafe struct NativePointer<T> where T : unmanaged
{
    public NativePointer(T* pointer)
    {
        Pointer = pointer;
    }

    public T* Pointer { get; }

    public static explicit operator NativePointer<T>(T* pointer) => new(pointer);
}
