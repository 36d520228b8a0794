/*
 * Wraps a System.IO.FileAttributes flag value in an object that compares by value. Two sets are
 * equal exactly when their flag values are identical, and the hash is the flags cast to int, so
 * equal sets always hash alike.
 */
using System;
using System.IO;

/// <summary>
/// Represents the attributes of an item.
/// </summary>
internal class FileAttributeSet : IEquatable<FileAttributeSet>
{
    public FileAttributes Attributes { get; private set; }

    public FileAttributeSet(FileAttributes attributes)
    {
        Attributes = attributes;
    }

    public bool IsReadOnly
    {
        // Tests only the ReadOnly bit; for example, ReadOnly|Hidden gives true and Hidden alone
        // gives false.
        get { return !((Attributes & FileAttributes.ReadOnly) == 0); }
    }

    public bool Equals(FileAttributeSet other)
    {
        if (object.ReferenceEquals(null, other))
            return false;

        if (object.ReferenceEquals(this, other))
            return true;

        return Attributes == other.Attributes;
    }

    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
            return false;

        if (object.ReferenceEquals(this, obj))
            return true;

        // The exact runtime type must match, so an instance of a derived type never equals a base
        // instance here.
        if (obj.GetType() != this.GetType())
            return false;

        return Equals((FileAttributeSet) obj);
    }

    public override int GetHashCode()
    {
        return (int) Attributes;
    }

    public static bool operator ==(FileAttributeSet left, FileAttributeSet right)
    {
        // object.Equals treats two nulls as equal and one null as unequal before it calls the
        // overridden Equals, so the operators never throw on null.
        return object.Equals(left, right);
    }

    public static bool operator !=(FileAttributeSet left, FileAttributeSet right)
    {
        return !object.Equals(left, right);
    }

    public override string ToString()
    {
        return StringUtilities.Format(StringLookup.GetString(37880), new object[] { Attributes });
    }
}
