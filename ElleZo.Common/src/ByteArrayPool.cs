using System;
using System.Buffers;

namespace ElleZo.Common;

/// <summary>
/// An array rented from the shared pool together with the length in use. The array may be longer
/// than ActualLength; whoever holds the value last gives the array back with ReturnToPool.
/// </summary>
public readonly struct ByteArrayPool
{
    public ByteArrayPool(int actualLength)
        : this(ArrayPool<byte>.Shared.Rent(actualLength), actualLength)
    {
    }

    private ByteArrayPool(byte[] byteArray, int actualLength)
    {
        ByteArray = byteArray;
        ActualLength = actualLength;
    }

    public byte[] ByteArray { get; }

    public int ActualLength { get; }

    /// <summary>
    /// The same rented array with a shorter length in use.
    /// </summary>
    public ByteArrayPool ShrinkTo(int actualLength)
    {
        if (actualLength < 0 || actualLength > ActualLength) throw new ArgumentOutOfRangeException(nameof(actualLength));
        return new ByteArrayPool(ByteArray, actualLength);
    }

    public void ReturnToPool()
    {
        if (ByteArray != null) ArrayPool<byte>.Shared.Return(ByteArray);
    }
}
