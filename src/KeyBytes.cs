/*
 * Wraps an int key byte count with value equality and an implicit conversion to int; the cipher
 * provider's tables use it for block sizes.
 */
using System;
internal struct KeyBytes : System.IEquatable<KeyBytes>
{
    private int count;
    public KeyBytes(int value)
    {
        // Assigning default before the setter call satisfies the rule that a struct constructor
        // must fully assign the struct before using this.
        this = default(KeyBytes);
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
    public static implicit operator int(KeyBytes @this)
    {
        return @this.Count;
    }
    public bool Equals(KeyBytes other)
    {
        return Count == other.Count;
    }
    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
        {
            return false;
        }
        return obj is KeyBytes && Equals((KeyBytes)obj);
    }
    public override int GetHashCode()
    {
        return Count;
    }
}
