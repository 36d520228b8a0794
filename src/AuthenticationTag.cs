/*
 * Holds an authentication tag's bytes together with their expected length, which must match at
 * construction. A flag that is false for a default value makes the implicit conversion to
 * Segment<byte> throw instead of returning an empty tag.
 */
using System;
internal struct AuthenticationTag : System.IEquatable<AuthenticationTag>
{
    [FieldOnly]
    private Segment<byte> tag;
    [FieldOnly]
    private readonly ByteCount tagLength;
    [FieldOnly]
    private bool isValid;
    public AuthenticationTag(Segment<byte> data, ByteCount length)
    {
        // length converts to int here, so a 12-byte segment with a length of 16 throws
        // ArgumentException.
        if (data.Count != length)
        {
            throw new System.ArgumentException(StringLookup.GetString(26928));
        }
        tag = data.Copy();
        tagLength = length;
        isValid = true;
    }
    /// <summary>
    /// The length is taken from the data itself, so the check above always passes for this
    /// overload.
    /// </summary>
    public AuthenticationTag(Segment<byte> data) : this(data, new ByteCount(data.Count))
    {
    }
    public bool IsValid
    {
        get
        {
            return isValid;
        }
    }
    public Segment<byte> Tag
    {
        get
        {
            return tag;
        }
    }
    public ByteCount TagLength
    {
        get
        {
            return tagLength;
        }
    }
    public void ThrowIfInvalid()
    {
        if (!IsValid)
        {
            ExceptionHelpers.ThrowInvalidType<AuthenticationTag>();
        }
    }
    public static implicit operator Segment<byte>(AuthenticationTag authTag)
    {
        authTag.ThrowIfInvalid();
        return authTag.Tag;
    }
    public bool Equals(AuthenticationTag other)
    {
        if (!tag.Equals(other.tag))
        {
            return false;
        }
        return tagLength.Equals(other.tagLength);
    }
    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
        {
            return false;
        }
        return obj is AuthenticationTag && Equals((AuthenticationTag)obj);
    }
    public override int GetHashCode()
    {
        // Combines both fields to match Equals, which compares the bytes and the length.
        return tag.GetHashCode() * 397 ^ tagLength.GetHashCode();
    }
}
