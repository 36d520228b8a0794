/*
 * Wraps a byte segment that must be exactly 5 bytes long, with a flag that tells a constructed
 * value from a default one; the implicit conversion back to Segment<byte> throws for a default
 * value.
 */
using System;
internal struct AeadAdditionalData2 : System.IEquatable<AeadAdditionalData2>
{
    [FieldOnly]
    private Segment<byte> additionalData;
    [FieldOnly]
    private bool isValid;
    public AeadAdditionalData2(Segment<byte> data)
    {
        // Any other length throws before a field is set, so a valid instance always holds 5 bytes.
        if (data.Count != 5)
        {
            throw new System.ArgumentException(StringLookup.GetString(26928));
        }
        additionalData = data;
        isValid = true;
    }
    public bool IsValid
    {
        get
        {
            return isValid;
        }
    }
    public Segment<byte> AdditionalData
    {
        get
        {
            return additionalData;
        }
    }
    public void ThrowIfInvalid()
    {
        if (!IsValid)
        {
            ExceptionHelpers.ThrowInvalidType<AeadAdditionalData2>();
        }
    }
    public static implicit operator Segment<byte>(AeadAdditionalData2 AeadAdditionalData)
    {
        AeadAdditionalData.ThrowIfInvalid();
        return AeadAdditionalData.AdditionalData;
    }
    public bool Equals(AeadAdditionalData2 other)
    {
        // Only the segment is compared; isValid takes no part, and GetHashCode likewise uses only
        // the segment.
        return additionalData.Equals(other.additionalData);
    }
    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
        {
            return false;
        }
        return obj is AeadAdditionalData2 && Equals((AeadAdditionalData2)obj);
    }
    public override int GetHashCode()
    {
        return additionalData.GetHashCode() * 397;
    }
}
