/*
 * Wraps an int byte count that converts implicitly to int and compares by value.
 */
using System;
internal struct ByteCount : System.IEquatable<ByteCount>
{
    private int count;
    public ByteCount(int value)
    {
        // Assigning default first means the struct is fully assigned before the property setter
        // runs, as the language requires before a constructor uses this.
        this = default(ByteCount);
        Count = value;
    }
    public int Count
    {
        get
        {
            return count;
        }
        private set
        {
            count = value;
        }
    }
    public static implicit operator int(ByteCount @this)
    {
        return @this.Count;
    }
    public bool Equals(ByteCount other)
    {
        return Count == other.Count;
    }
    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
        {
            return false;
        }
        return obj is ByteCount && Equals((ByteCount)obj);
    }
    public override int GetHashCode()
    {
        return Count;
    }
}
