/*
 * Stores bytes in a fixed ring tracked by start and count. Write appends after the stored data and
 * Read removes from the front, both under one lock so each call sees a consistent start and count.
 */
using System;

internal class CircularBuffer
{
    private readonly byte[] buffer;
    private int start;
    private int count;
    private readonly object syncRoot = new object();

    public int Capacity
    {
        get { return this.buffer.Length; }
    }

    public int FreeSpace
    {
        get { return this.buffer.Length - this.count; }
    }

    public int Count
    {
        get { return this.count; }
    }

    public CircularBuffer(int capacity)
    {
        this.buffer = new byte[capacity];
    }

    public void Write(byte[] data, int offset, int length)
    {
        lock (this.syncRoot)
        {
            // Writes never overwrite unread data; a write larger than FreeSpace throws and leaves
            // the buffer unchanged.
            if (length > this.FreeSpace)
                throw new InvalidOperationException(StringLookup.GetString(31552));

            // Worked case: capacity 8, start 6 and count 1 give end 7 and tail 1, so writing 3
            // bytes puts one at index 7 and two at indexes 0 and 1.
            int end = (this.start + this.count) % this.buffer.Length;
            this.count += length;
            int tail = this.buffer.Length - end;
            if (length <= tail)
            {
                Array.Copy(data, offset, this.buffer, end, length);
                return;
            }

            Array.Copy(data, offset, this.buffer, end, tail);
            Array.Copy(data, offset + tail, this.buffer, 0, length - tail);
        }
    }

    public int Read(byte[] data, int offset, int length)
    {
        lock (this.syncRoot)
        {
            // Asking for more than is stored returns only what is there; an empty buffer returns
            // 0.
            length = Math.Min(length, this.count);
            if (length == 0)
                return 0;

            int tail = this.buffer.Length - this.start;
            if (length <= tail)
            {
                Array.Copy(this.buffer, this.start, data, offset, length);
                this.start = (this.start + length) % this.buffer.Length;
            }
            else
            {
                Array.Copy(this.buffer, this.start, data, offset, tail);
                this.start = length - tail;
                Array.Copy(this.buffer, 0, data, offset + tail, this.start);
            }

            this.count -= length;
            return length;
        }
    }
}
