/*
 * Gives typed, element-indexed access to a block of unmanaged values through a raw pointer, taken
 * either from pinned managed memory or from a caller. The element count is the byte length divided
 * by the size of T. The byte length drives the clearing done on construction with zeroMemory and
 * on Dispose with ownsMemory. Copies of this readonly struct share the pointer and, through a
 * StrongBox, the same pin. GetValue, SetValue, GetValuePointer and GetReference check the index
 * against the element count.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace NorlaRio.Core.Memory
{
    public readonly unsafe struct SimpleNativeArray<T> : IDisposable where T : unmanaged
    {
        public readonly T* _array;
        private readonly int _byteLength;
        private readonly int _elements;
        private readonly bool _ownsMemory;
        // Shared by every copy, so the pin is released once whichever copy is disposed.
        private readonly StrongBox<MemoryHandle>? _pin;

        /// <summary>Managed memory stays pinned until Dispose, so the GC cannot move it under the view.</summary>
        public SimpleNativeArray(ReadOnlyMemory<byte> memory, bool zeroMemory = false, bool ownsMemory = false)
        {
            _ownsMemory = ownsMemory;

            _pin = new StrongBox<MemoryHandle>(memory.Pin());
            _array = (T*)_pin.Value.Pointer;
            _byteLength = memory.Length;

            // Leftover bytes form no element: 10 bytes with T as int give 2 elements, yet
            // _byteLength stays 10.
            _elements = _byteLength / Unsafe.SizeOf<T>();

            InitializeArray(zeroMemory);
        }

        public SimpleNativeArray(byte* ptr, int elements, bool zeroMemory = false, bool ownsMemory = false)
        {
            _ownsMemory = ownsMemory;

            _array = (T*)ptr;
            // Here the element count is given, so the byte length is derived from it.
            _byteLength = elements * Unsafe.SizeOf<T>();
            _elements = elements;

            InitializeArray(zeroMemory);
        }

        /// <summary>
        /// Frees nothing; with ownsMemory it only clears the bytes, and releasing the block stays
        /// with the caller. A view made from managed memory releases its pin, and clears its bytes
        /// only while it still holds the pin, so a second Dispose writes nothing.
        /// </summary>
        public void Dispose()
        {
            // A null pin means a pointer-made view, which clears its bytes on every Dispose with
            // ownsMemory.
            if(_ownsMemory && (_pin is null || _pin.Value.Pointer != null))
            {
                ZeroMemory();
            }
            // Value is a field of the box, so Dispose acts on the shared handle in place, and
            // every copy sees its pointer cleared.
            _pin?.Value.Dispose();
        }

        private void InitializeArray(bool zeroMemory)
        {
            if(zeroMemory)
            {
                ZeroMemory();
            }
        }

        private void ZeroMemory()
        {
            // Clears all _byteLength bytes, so trailing bytes that form no whole element are
            // cleared too.
            Unsafe.InitBlockUnaligned(_array, 0, (uint)_byteLength);
        }

        public T this[int index]
        {
            // Unlike GetValue and SetValue, the indexer does not check the index against Length.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _array[index];

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _array[index] = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T GetValue(int index)
        {
            // The uint cast turns a negative index into a value above any element count, so one
            // comparison covers both ends; for example, -1 becomes 4294967295.
            if(((uint)index) >= (uint)_elements)
            {
                throw new IndexOutOfRangeException($"Index was outside the bounds of the array. Index: {index}, Size: {_elements}");
            }

            return _array[index];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetValue(int index, T value)
        {
            if(((uint)index) >= (uint)_elements)
            {
                throw new IndexOutOfRangeException($"Index was outside the bounds of the array. Index: {index}, Size: {_elements}");
            }

            _array[index] = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public NativePointer<T> GetValuePointerWrapped(int index)
        {
            return new NativePointer<T>(GetValuePointer(index));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T* GetValuePointer(int index)
        {
            if(((uint)index) >= (uint)_elements)
            {
                throw new IndexOutOfRangeException($"Index was outside the bounds of the array. Index: {index}, Size: {_elements}");
            }

            return _array + index;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref T GetReference(int index)
        {
            // Takes its bounds check from GetValuePointer before turning the pointer into a ref.
            return ref Unsafe.AsRef<T>(GetValuePointer(index));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetIndexByAddress(NativePointer<T> element)
        {
            // Divides the byte distance from the array start by the element size: with the array
            // at 0x1000, an int at 0x1008 gives 8 / 4 = 2.
            return (int)(((ulong)element.Pointer - (ulong)_array)/(ulong)sizeof(T));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetIndexByAddress(ulong element)
        {
            return (int)((element - (ulong)_array)/(ulong)sizeof(T));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetIndexByOffset(ulong offset)
        {
            // Takes a byte offset, not an element index: offset 12 with T as int gives 3.
            return (int)(offset/(ulong)sizeof(T));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ulong GetOffsetByAddress(NativePointer<T> element)
        {
            // Returns the distance in bytes, which GetIndexByOffset turns into an index.
            return (ulong)element.Pointer - (ulong)_array;
        }

        public int Length
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _elements;
        }

        public Span<T> AsSpan()
        {
            // Covers whole elements only, never leftover bytes.
            return new Span<T>(_array, _elements);
        }

        public nint GetArrayAddress()
        {
            return (nint)_array;
        }
    }
}
