using Iced.Intel;

namespace NorlaRio.Core.Memory;

/// <summary>
/// Iced code reader over native memory; reads return -1 past the given length.
/// </summary>
public sealed unsafe class MemoryCodeReader : CodeReader
{
    private readonly byte* _data;
    private readonly int _length;
    private int _position;

    public MemoryCodeReader(byte* data, int length)
    {
        _data = data;
        _length = length;
    }

    public override int ReadByte() => _position < _length ? _data[_position++] : -1;
}
