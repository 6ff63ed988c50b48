/*
 * Queues pooled byte buffers in a linked list and copies bytes out across buffer boundaries.
 * Write, CanReadAtLeast and Copy share one lock; length counts the bytes not yet read, and
 * firstBufferOffset marks how far reading has got into the head buffer.
 */
using System;
using System.Collections.Generic;

namespace ElleZo.Common.Streams;

/// <summary>
/// A byte queue made of pooled buffers: written buffers are owned by the queue and go back to the
/// pool once read to the end. Bytes can be peeked without being consumed.
/// </summary>
public sealed class MemoryQueueBufferStream
{
    private readonly object lockObject = new();
    private readonly LinkedList<ByteArrayPool> buffers = new();
    private int firstBufferOffset;
    private int length;

    public void Write(ByteArrayPool buffer)
    {
        lock (lockObject)
        {
            buffers.AddLast(buffer);
            length += buffer.ActualLength;
        }
    }

    public bool CanReadAtLeast(int count)
    {
        lock (lockObject)
        {
            return length >= count;
        }
    }

    public int Peek(byte[] buffer, int offset, int count) => Copy(buffer, offset, count, consume: false);

    public int Read(byte[] buffer, int offset, int count) => Copy(buffer, offset, count, consume: true);

    /// <summary>
    /// Peek works only on local offsets and leaves the queue as it was; Read returns every fully
    /// read buffer to the pool and keeps the offset into a partly read one. Example: two 5-byte
    /// buffers and Read of 7 return the first buffer, leaving firstBufferOffset 2 and length 3.
    /// Fewer than count bytes are copied when the queue holds less.
    /// </summary>
    private int Copy(byte[] buffer, int offset, int count, bool consume)
    {
        lock (lockObject)
        {
            var copied = 0;
            var node = buffers.First;
            var nodeOffset = firstBufferOffset;
            while (node != null && copied < count)
            {
                var take = Math.Min(count - copied, node.Value.ActualLength - nodeOffset);
                Buffer.BlockCopy(node.Value.ByteArray, nodeOffset, buffer, offset + copied, take);
                copied += take;
                nodeOffset += take;
                var next = node.Next;
                // A zero-length buffer is also removed on Read once the loop reaches it.
                if (nodeOffset == node.Value.ActualLength)
                {
                    if (consume)
                    {
                        node.Value.ReturnToPool();
                        buffers.Remove(node);
                    }
                    nodeOffset = 0;
                }
                node = next;
            }

            if (consume)
            {
                firstBufferOffset = nodeOffset;
                length -= copied;
            }
            return copied;
        }
    }
}
