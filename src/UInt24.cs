/*
 * A three-byte unsigned value stored low byte first, with Pack = 1 so the struct occupies exactly
 * SizeInBytes. It converts implicitly to int and from ushort, explicitly from int, and compares by
 * its three bytes.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct UInt24 : IEquatable<UInt24>
{
    public const int SizeInBytes = 3;

    [FieldOnly]
    private byte lowByte;

    [FieldOnly]
    private byte midByte;

    [FieldOnly]
    private byte highByte;

    public UInt24(byte u8_0, byte u8_8, byte u8_16)
    {
        this.lowByte = u8_0;
        this.midByte = u8_8;
        this.highByte = u8_16;
    }

    public static implicit operator int(UInt24 uint24Value)
    {
        int num = uint24Value.lowByte;
        num = num | (uint24Value.midByte << 8);
        num = num | (uint24Value.HighByte << 16);
        return num;
    }

    /// <summary>
    /// Keeps only the low 24 bits: 0x01020304 becomes bytes 04, 03 and 02, so converting back gives
    /// 0x020304.
    /// </summary>
    public static explicit operator UInt24(int val)
    {
        return new UInt24(
            (byte)val,
            (byte)(val >> 8),
            (byte)(val >> 16));
    }

    /// <summary>
    /// A ushort always fits, so the high byte is zero and nothing is lost.
    /// </summary>
    public static implicit operator UInt24(ushort val)
    {
        return new UInt24(
            (byte)val,
            (byte)(val >> 8),
            (byte)0);
    }

    public byte LowByte { get { return this.lowByte; } }

    public byte MidByte { get { return this.midByte; } }

    public byte HighByte { get { return this.highByte; } }

    public bool Equals(UInt24 other)
    {
        return this.lowByte == other.lowByte && this.midByte == other.midByte && this.highByte == other.highByte;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
            return false;

        return obj is UInt24 && Equals((UInt24)obj);
    }

    public override int GetHashCode()
    {
        // Mixes the bytes by multiplying by 397 and XORing, so values equal under Equals always
        // hash equally.
        int num = this.lowByte.GetHashCode();
        num = (num*397 ^ this.midByte.GetHashCode());
        num = (num*397 ^ this.highByte.GetHashCode());
        return num;
    }

    public override string ToString()
    {
        return StringUtilities.Format(StringLookup.GetString(31584), new object[] { (int)this });
    }
}
