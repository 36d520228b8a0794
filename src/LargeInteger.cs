using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections;
internal class LargeInteger : System.IComparable {
    /// <summary>
    /// Sign value of a positive number.
    /// </summary>
    public const int PositiveSign = 1;
    /// <summary>
    /// Sign value of a negative number.
    /// </summary>
    public const int NegativeSign = -1;
    /// <summary>
    /// Value of the LargeInteger.
    /// </summary>
    readonly uint[] words;
    /// <summary>
    /// Sign (negative, zero, or positive).
    /// Since this is a private variable, this class is immutable.
    /// </summary>
    readonly int sign;
    /// <summary>
    /// The LargeInteger constant for zero.
    /// </summary>
    public static readonly LargeInteger Zero = new LargeInteger(null, 0);
    /// <summary>
    /// The LargeInteger constant for one.
    /// </summary>
    public static readonly LargeInteger One = new LargeInteger(new uint[] { 1 }, 1);
    /// <summary>
    /// The LargeInteger constant for two.
    /// </summary>
    public static readonly LargeInteger Two = new LargeInteger(new uint[] { 2 }, 1);
    /// <summary>
    /// Pregenerated mask array: '0x00000001, 0x00000003, 0x00000007, 0x0000000F, ...'
    /// </summary>
    static uint[] lowMasks = { 0x00000001, 0x00000003, 0x00000007, 0x0000000F, 0x0000001F, 0x0000003F, 0x0000007F,
    0x000000FF, 0x000001FF, 0x000003FF, 0x000007FF, 0x00000FFF, 0x00001FFF,
    0x00003FFF, 0x00007FFF, 0x0000FFFF, 0x0001FFFF, 0x0003FFFF, 0x0007FFFF,
    0x000FFFFF, 0x001FFFFF, 0x003FFFFF, 0x007FFFFF, 0x00FFFFFF, 0x01FFFFFF,
    0x03FFFFFF, 0x07FFFFFF, 0x0FFFFFFF, 0x1FFFFFFF, 0x3FFFFFFF, 0x7FFFFFFF,
    0xFFFFFFFF };
    /// <summary>
    /// Random number generator.
    /// </summary>
    private static RandomNumberGenerator random;

    /// <summary>
    /// Internal helper constructor.
    /// </summary>
    /// <param name="bi"></param>
    /// <param name="s"></param>
    private LargeInteger(uint[] bi, int s) { words = bi; sign = s; }
    /// <summary>
    /// Create from Int32.
    /// </summary>
    /// <param name="i"></param>
    public static LargeInteger FromInt(Int32 i) {
        if (i == 0) { return Zero; }
        else if (i == 1) { return One; }
        // If positive.
        if (i > 0) { return new LargeInteger(new uint[] { (uint)i }, 1); }
        // If negative.
        else { return new LargeInteger(new uint[] { (uint)(-(long)i) }, -1); }
    }
    /// <summary>
    /// Create from UInt32.
    /// </summary>
    /// <param name="i"></param>
    public static LargeInteger FromUInt(uint i, Int32 s = 1) {
        if (i == 0) { return Zero; }
        else if (i == 1 && s == 1) { return One; }
        CheckSign(s);
        return new LargeInteger(new uint[] { i }, s);
    }
    /// <summary>
    /// Create from Int64.
    /// </summary>
    /// <param name="i"></param>
    public static LargeInteger FromLong(Int64 i) {
        if (i == 0) { return Zero; }
        else if (i == 1) { return One; }
        else if (i == Int64.MinValue) { return new LargeInteger(new uint[] { 0, 0x80000000 }, -1); }
        if (i > 0) { return FromULong((UInt64)i, 1); }
        else { return FromULong((UInt64)(-i), -1); }
    }
    /// <summary>
    /// Create from UInt64.
    /// </summary>
    /// <param name="i"></param>
    public static LargeInteger FromULong(ulong i, Int32 s = 1) {
        if (i == 0) { return Zero; }
        else if (i == 1 && s == 1) { return One; }
        CheckSign(s);
        if (i <= UInt32.MaxValue) { return new LargeInteger(new uint[] { (uint)i }, s); }
        else { return new LargeInteger(new uint[] { (uint)(i & 0xFFFFFFFF), (uint)((i >> 32) & 0xFFFFFFFF) }, s); }
    }
    private static void CheckSign(Int32 s) {
    }

    /// <summary>
    /// Create from an array of bytes.
    /// </summary>
    /// <param name="vb">Bytes of the integer, in big-endian order.</param>
    public static LargeInteger FromUnsignedBytes(byte[] vb) {
        return FromBytes(vb, false);
    }
    private static LargeInteger FromBytes(Byte[] vb, bool signed) {
        // Skip leading zero bytes.
        int start = 0;
        while (start < vb.Length && vb[start] == 0) start++;
        // Number of whole 4-byte groups after the leading zeros are skipped; any leftover 1 to 3
        // bytes go into one more word below.
        int ex = vb.Length - start >> 2;
        // If not divisible by 4, use n + 1.
        int n = vb.Length - start + 3 >> 2;
        // Empty input or input of only zero bytes gives Zero, so the word array is never empty for
        // a nonzero value.
        if (n == 0) return Zero;
        uint[] o = new uint[n];
        // Bytes are read from the end because the array is big-endian while words are stored least
        // significant first.
        int a2 = vb.Length - 1;
        int i2 = 0;
        for (; i2 < ex; i2++) {
            // Each step packs four bytes into one word. For example 01 02 03 04 gives 0x01020304.
            o[i2] = (uint)vb[a2] + (uint)(vb[a2 - 1] << 8) + (uint)(vb[a2 - 2] << 16) + ((uint)(vb[a2 - 3]) << 24);
            a2 -= 4;
        }
        // The last partial group holds 1 to 3 bytes, and these become the low bytes of the top
        // word. Reading stops at start, so the skipped zero bytes are never read.
        if (a2 >= start) {
            o[i2] += vb[a2];
            if (a2 - 1 >= start) { o[i2] += (uint)(vb[a2 - 1] << 8); if (a2 - 2 >= start) { o[i2] += (uint)(vb[a2 - 2] << 16); if (a2 - 3 >= start) { o[i2] += ((uint)vb[a2 - 3] << 24); } } }
        }
        LargeInteger v = new LargeInteger(o, 1);
        // In two's complement a set top bit in the first byte marks a negative value. The
        // magnitude is then v minus 2^(8*m), where m is the full input length including any
        // leading zeros.
        if (signed && (vb[0] & 128) != 0) {
            int m = vb.Length;
            // The value built here is 2^(8*m) from words and bits. For m = 5 it is 1 << 8 shifted
            // left one word, which is 2^40.
            LargeInteger B = LargeInteger.FromInt((int)1 << 8 * (m % 4)).ShiftWordsLeft(m / 4);
            B = v - B;
            // The difference v - B is negative, so its words already hold |v - B|. The sign is set
            // to -1 directly.
            return new LargeInteger(B.words, -1);
        }
        return v;
    }

    /// <summary>
    /// Create from an array of bytes holding a two's complement value.
    /// </summary>
    /// <param name="vb">Bytes of the integer, in big-endian order.</param>
    public static LargeInteger FromSignedBytes(byte[] vb) {
        return FromBytes(vb, true);
    }

    /// <summary>
    /// Create a positive LargeInteger from the big-endian bytes of its magnitude.
    /// </summary>
    /// <param name="data">Data from which the LargeInteger is constructed.</param>
    public static LargeInteger FromMagnitudeBytes(Byte[] data) {
        return FromByteRange(data, 0, data.Length, 1);
    }

    /// <summary>
    /// Create a LargeInteger from an array of UInt32 formatted with the least significant
    /// word first.
    /// </summary>
    /// <param name="data">Array of uint containing bits for the number.</param>
    /// <param name="s">Sign of the number.
    /// N.B. this constructor will strip leading zeroes off of the array.</param>
    public static LargeInteger FromWords(uint[] data, int s = 1) {
        return FromWordRange(data, 0, data.Length, s);
    }



    /// <summary>
    /// Construct a LargeInteger from an array of bytes.
    /// </summary>
    /// <param name="data">Array to use as the data for this LargeInteger.</param>
    /// <param name="index">Index into the array at which to start using the data.</param>
    /// <param name="length">Number of bytes in the array (after the index) to use.</param>
    /// <param name="s">Sign of the number.</param>
    public static LargeInteger FromByteRange(byte[] data, int index, int length, int s = 1) {
        uint[] bits = NatCodec.ToTrimmedMagnitude(data, index, length);
        if (bits.Length == 0) return Zero;
        return new LargeInteger(bits, s);
    }

    /// <summary>
    /// Construct a LargeInteger from an array of bytes whose sign is taken from the data.
    /// </summary>
    /// <param name="data">Data from which the LargeInteger is constructed.</param>
    /// <param name="index">Index into the array at which to start using the data.</param>
    /// <param name="length">Number of bytes in the array (after the index) to use.</param>
    /// <returns></returns>
    public static LargeInteger FromByteRangeWithSign(byte[] data, int index, int length) {
        int s;
        uint[] bits = NatCodec.ToSignedWords(data, index, length, out s);
        if (bits.Length == 0) return Zero;
        return new LargeInteger(bits, s);
    }
    /// <summary>
    /// Internal helper: create LargeInteger from an array of 32-bit unsigned integers.
    /// </summary>
    private static LargeInteger FromWordRange(uint[] data, int index, int length, int s) {
        if (length == 0) return Zero;
        // Get rid of leading 0s.
        while (length > 0 && data[index + length - 1] == 0) length--;
        // Check if value is zero.
        if (length == 0) return Zero;
        // Copying it if only part of the given array should be used.
        if (index > 0 || length < data.Length || data.Length > length) {
            uint[] a = new uint[length];
            Array.Copy(data, index, a, 0, length);
            data = a;
        }
        return new LargeInteger(data, s);
    }

    /// <summary>
    /// Create a LargeInteger from a hexadecimal string.
    /// </summary>
    /// <param name="s">Hexadecimal string.</param>
    public static LargeInteger Parse(string s) {
        uint[] bits = NatCodec.FromHexString(s, null);
        return LargeInteger.FromWords(bits, 1);
    }

    /// <summary>
    /// Returns a LargeInteger with value 2^(<paramref name="exponent"/>).
    /// </summary>
    /// <param name="exponent">Exponent.</param>
    public static LargeInteger PowerOfTwo(Int32 exponent) {
        if (exponent < 0) { throw new ArgumentOutOfRangeException(StringLookup.GetString(126931), StringLookup.GetString(126927)); }
        if (exponent == 0) return One;
        if (exponent == 1) return Two;
        // One word per 32 bits, plus one for the top bit. For exponent 40 this is 2 words, and the
        // top word is 1 << 8.
        uint[] xx = new uint[exponent / 32 + 1];
        xx[xx.Length - 1] = 0x00000001U << (exponent % 32);
        return new LargeInteger(xx, 1);
    }

    #region Operators
    /// <summary>
    /// Convert from Int32.
    /// </summary>
    /// <param name="i">Int32 value to convert to <c>LargeInteger</c>.</param>
    /// <returns>Value of int as LargeInteger.</returns>
    public static implicit operator LargeInteger(Int32 i) { return LargeInteger.FromInt(i); }
    /// <summary>
    /// Convert from UInt32.
    /// </summary>
    /// <param name="i">UInt32 value to convert to <c>LargeInteger</c>.</param>
    public static implicit operator LargeInteger(uint i) { return LargeInteger.FromUInt(i); }
    /// <summary>
    /// Convert from UInt64.
    /// </summary>
    /// <param name="n">UInt64 value to convert to <c>LargeInteger</c>.</param>
    public static implicit operator LargeInteger(ulong n) { return LargeInteger.FromULong(n); }
    /// <summary>
    /// Convert from Int64.
    /// </summary>
    /// <param name="n">Int64 value to convert to <c>LargeInteger</c>.</param>
    public static implicit operator LargeInteger(Int64 n) { return LargeInteger.FromLong(n); }

    /// <summary>
    /// Add two LargeIntegers.
    /// </summary>
    /// <param name="a">First LargeInteger to add.</param>
    /// <param name="b">Second LargeInteger to add.</param>
    /// <returns>Sum of two LargeIntegers.</returns>
    public static LargeInteger operator +(LargeInteger a, LargeInteger b) { return a.Add(b); }

    /// <summary>
    /// Subtract two LargeIntegers.
    /// </summary>
    /// <param name="m">LargeInteger to subtract from.</param>
    /// <param name="n">LargeInteger to subtract.</param>
    /// <returns>Result of subtraction.</returns>
    public static LargeInteger operator -(LargeInteger m, LargeInteger n) { return m.Subtract(n); }

    /// <summary>
    /// Negate a LargeInteger.
    /// </summary>
    /// <param name="m">LargeInteger to negate.</param>
    /// <returns>LargeInteger with opposite sign.</returns>
    public static LargeInteger operator -(LargeInteger m) {
        if (m.sign == 0) return Zero;
        return new LargeInteger(m.words, -m.sign);
    }

    /// <summary>
    /// Multiply two LargeIntegers.
    /// </summary>
    /// <param name="a">First LargeInteger to multiply.</param>
    /// <param name="b">Second LargeInteger to multiply.</param>
    /// <returns>Product of two LargeIntegers.</returns>
    public static LargeInteger operator *(LargeInteger a, LargeInteger b) {
        if (a.sign == 0 || b.sign == 0) return Zero;
        // These shortcuts return the other operand itself and allocate nothing. Comparing with the
        // int 1 uses the LargeInteger == int overload.
        if (a == 1) return b;
        if (b == 1) return a;
        // The product of an n-word and an m-word magnitude fits in n + m words. FromWords trims
        // any unused top word.
        uint[] result = new uint[a.words.Length + b.words.Length];
        NatMultiplier.Multiply(a.words, b.words, result);
        return FromWords(result, a.sign * b.sign);
    }
    public static LargeInteger MultiplyWithUnitShortcut(LargeInteger a, LargeInteger b) {
        if (a.sign == 0 || b.sign == 0) return Zero;
        if (a == 1) return b;
        if (b == 1) return a;

        uint[] result = new uint[a.words.Length + b.words.Length];
        NatMultiplier.Multiply(a.words, b.words, result);
        return FromWords(result, a.sign * b.sign);
    }

    /// <summary>
    /// Divide a LargeInteger by another.
    /// </summary>
    /// <param name="a">LargeInteger to divide.</param>
    /// <param name="b">LargeInteger to divide by.</param>
    /// <returns>Quotient of the division.</returns>
    public static LargeInteger operator /(LargeInteger a, LargeInteger b) { return a.Divide(b); }

    /// <summary>
    /// Calculate remainder for a division.
    /// </summary>
    /// <param name="a">LargeInteger to divide.</param>
    /// <param name="b">LargeInteger to divide by.</param>
    /// <returns>Remainder from the division.</returns>
    public static LargeInteger operator %(LargeInteger a, LargeInteger b) { LargeInteger q, r; DivideWithRemainder(a, b, out q, out r); return r; }

    /// <summary>
    /// And LargeIntegers together.
    /// </summary>
    /// <param name="a">LargeInteger to AND.</param>
    /// <param name="b">LargeInteger to AND.</param>
    /// <returns>The result of the AND.</returns>
    public static LargeInteger operator &(LargeInteger a, LargeInteger b) { return And(a, b); }

    /// <summary>
    /// Shift right.
    /// </summary>
    /// <param name="num">Value to shift.</param>
    /// <param name="bits">Shift amount.</param>
    /// <returns>The shifted value.</returns>
    public static LargeInteger operator >>(LargeInteger num, Int32 bits) {
        if (num.sign == 0) return Zero;
        uint[] source = num.words;
        // k is the number of whole words dropped. The remaining 0 to 31 bits are shifted within
        // each word, taking the low bits of the next higher word.
        int k = bits / 32;
        bits &= 31;
        int i = 32 - bits;
        // Shifting by at least the whole length leaves nothing, so the result is Zero.
        if (source.Length <= k) return Zero;
        uint[] result = new uint[source.Length - k];
        int i2 = 0;
        for (; i2 < result.Length - 1; i2++) {
            // The check for bits == 0 is needed because in C# a shift of a uint by 32 is masked to
            // 0. Without it the word would be added to itself.
            result[i2] = (source[i2 + k] >> bits) + (bits == 0 ? 0 : source[i2 + k + 1] << i);
        }
        result[i2] = source[i2 + k] >> bits;
        // The top result word only takes bits from above when such a word exists.
        if (bits != 0 && i2 + k + 1 < source.Length) result[i2] += source[i2 + k + 1] << i;
        return FromWords(result, num.sign);
    }

    /// <summary>
    /// Compare two LargeIntegers.
    /// </summary>
    /// <param name="m">Value to compare.</param>
    /// <param name="n">Value to compare.</param>
    /// <returns>True if left is greater than right.</returns>
    public static bool operator >(LargeInteger m, LargeInteger n) { return (Compare(m, n) > 0); }
    /// <summary>
    /// Compare two LargeIntegers.
    /// </summary>
    /// <param name="m">Value to compare.</param>
    /// <param name="n">Value to compare.</param>
    /// <returns>True if left is less than right.</returns>
    public static bool operator <(LargeInteger m, LargeInteger n) { return (Compare(m, n) < 0); }
    /// <summary>
    /// Compare two LargeIntegers.
    /// </summary>
    /// <param name="m">Value to compare.</param>
    /// <param name="n">Value to compare.</param>
    /// <returns>True if left is greater than or equal to right.</returns>
    public static bool operator >=(LargeInteger m, LargeInteger n) { if ((object)m == null || (object)n == null) return false; return (Compare(m, n) >= 0); }
    /// <summary>
    /// Compare two LargeIntegers.
    /// </summary>
    /// <param name="m">Value to compare.</param>
    /// <param name="n">Value to compare.</param>
    /// <returns>True if left is less than or equal to right.</returns>
    public static bool operator <=(LargeInteger m, LargeInteger n) { return (Compare(m, n) <= 0); }
    /// <summary>
    /// Test two LargeIntegers for equality.
    /// </summary>
    /// <param name="m">Value to compare.</param>
    /// <param name="n">Value to compare.</param>
    /// <returns>True if left equals right.</returns>
    public static bool operator ==(LargeInteger m, LargeInteger n) { return (Compare(m, n) == 0); }
    /// <summary>
    /// Test two LargeIntegers for inequality.
    /// </summary>
    /// <param name="m">Value to compare.</param>
    /// <param name="n">Value to compare.</param>
    /// <returns>True if left doesn't equal right.</returns>
    public static bool operator !=(LargeInteger m, LargeInteger n) { return (Compare(m, n) != 0); }

    /// <summary>
    /// Test a LargeInteger and an Int32 for equality.
    /// </summary>
    /// <param name="m">Value to compare.</param>
    /// <param name="n">Value to compare.</param>
    /// <returns>True if left equals right.</returns>
    public static bool operator ==(LargeInteger m, Int32 n) {
        // A null m is never equal to any int, and per the next overload it is also never unequal.
        if ((object)m == null) return false;
        if (n == 0) return m.sign == 0;
        if (m.sign == 0) return false;
        // A single-word int can only match a magnitude of one word. This relies on words being
        // trimmed of leading zeros.
        if (m.words.Length > 1) return false;
        if (m.sign > 0 && n < 0) return false;
        if (m.sign < 0) { if (n > 0) return false; }
        // Widening to long before Math.Abs lets Int32.MinValue map to 0x80000000 without overflow.
        uint un = (uint)Math.Abs((long)n);
        return m.words[0] == un;
    }

    /// <summary>
    /// Test a LargeInteger and an Int32 for inequality.
    /// </summary>
    /// <param name="m">Value to compare.</param>
    /// <param name="n">Value to compare.</param>
    /// <returns>True if left doesn't equal right.</returns>
    public static bool operator !=(LargeInteger m, Int32 n) {
        if ((object)m == null) return false;
        return !(m == n);
    }


    #endregion

    /// <summary>
    /// Compare a LargeInteger with an object.
    /// </summary>
    /// <param name="a">LargeInteger to compare.</param>
    /// <param name="b">Object to compare against.</param>
    /// <returns>Zero if both are equal, a negative value if a is smaller, a positive value if a is greater.</returns>
    public static Int32 CompareWithObject(LargeInteger a, Object b) {
        // A null compares equal only to null and below any value.
        if (b == (Object)null) return (object)a == null ? 0 : 1;
        if (a as object == null) return -1;
        LargeInteger n = b as LargeInteger;
        if ((object)n != null) return Compare(a, n);
        throw new ArgumentException(StringLookup.GetString(126955) + b.GetType().FullName + StringLookup.GetString(126949));
    }

    /// <summary>
    /// Compare two LargeIntegers.
    /// </summary>
    /// <param name="a">LargeInteger to compare.</param>
    /// <param name="b">LargeInteger to compare against.</param>
    /// <returns>
    /// Return a value less than zero, zero, or a value greater than zero,
    /// depending on whether a is less than b, a is equal to b,
    /// or a is greater than b, respectively.
    /// </returns>
    public static Int32 Compare(LargeInteger a, LargeInteger b) {
        if (ReferenceEquals(a, b)) return 0;
        if (ReferenceEquals(a, null)) return -1;
        if (ReferenceEquals(b, null)) return 1;
        // Signs are compared first. Then a longer magnitude means a larger absolute value. Both
        // steps rely on trimmed words and are multiplied by the sign for negatives.
        Int32 l = a.sign.CompareTo(b.sign);
        if (l != 0) return l;
        if (a.sign == 0) { return 0; }
        uint[] aa = a.words; uint[] bb = b.words;
        l = aa.Length.CompareTo(bb.Length);
        if (l != 0) return l * a.sign;
        for (Int32 i = aa.Length - 1; i >= 0; i--) {
            l = aa[i].CompareTo(bb[i]);
            if (l != 0) return l * a.sign;
        }
        return 0;
    }

    /// <summary>
    /// IComparable implementation.
    /// </summary>
    /// <param name="o">LargeInteger to compare against this instance.</param>
    /// <returns>
    /// Zero if equal, positive value if this instance is greater, negative if o is greater.
    /// </returns>
    public int CompareTo(Object o) {
        return CompareWithObject(this, o);
    }

    /// <summary>
    /// Override <c>System.Object.Equals</c>.
    /// </summary>
    /// <param name="o">Object to compare to this.</param>
    /// <returns>True if obj is equivalent to the value of this instance; otherwise, false.</returns>
    public override bool Equals(Object o) {
        if (ReferenceEquals(o, null)) return false;
        LargeInteger n = o as LargeInteger;
        if ((object)n != null) return (CompareTo(n) == 0);
        throw new ArgumentException();
    }
    /// <summary>
    /// Override <c>System.Object.GetHashCode</c>.
    /// </summary>
    /// <returns>Hash code of the LargeInteger.</returns>
    public override int GetHashCode() {
        // Equal values give equal hex strings, so the hash agrees with Equals.
        return ToString().GetHashCode();
    }

    /// <summary>
    /// Generates an absolute value for a LargeInteger.
    /// </summary>
    /// <returns>A non-negative LargeInteger that is the absolute value of this instance.</returns>
    public LargeInteger Abs() {
        if (sign >= 0) return this;
        return new LargeInteger(words, 1);
    }

    /// <summary>
    /// Generates the negative value for a LargeInteger.
    /// </summary>
    /// <returns>A LargeInteger with the opposite sign of this instance.</returns>
    public LargeInteger Negate() {
        if (sign == 0) return this;
        return new LargeInteger(words, -sign);
    }

    /// <summary>
    /// Add two LargeIntegers together.
    /// </summary>
    /// <param name="a">LargeInteger to add to this instance.</param>
    /// <returns>Sum of the LargeIntegers.</returns>
    public LargeInteger Add(LargeInteger a) {
        // A zero operand returns the other value itself without allocating.
        if (a == 0) return this;
        int t = sign;
        if (t == 0) return a;
        int w = a.sign;
        // Mixed signs are turned into a subtraction of magnitudes. This branch handles positive
        // plus negative.
        if (t > 0 && w < 0) return Subtract(a.Negate());
        else if (t < 0 && w > 0) return a.Subtract(Negate());
        uint[] aa = words, bb = a.words;
        // Determine which is longer.
        if (aa.Length < bb.Length) {
            uint[] temp = aa;
            aa = bb;
            bb = temp;
        }
        // Create result.
        uint[] result = new uint[aa.Length + 1];
        // Add all the uints of the shorter and the longer number, carrying where needed.
        UInt64 val = 0;
        int i = 0;
        for (; i < bb.Length; i++) {
            // Each sum of two words plus the carry is below 2^33, so a UInt64 never overflows.
            val += aa[i];
            val += bb[i];
            result[i] = (uint)(val & 0xFFFFFFFF);
            val >>= 32;
        }
        // Carry to the rest.
        for (; i < aa.Length && val > 0; i++) {
            val += aa[i];
            result[i] = (uint)(val & 0xFFFFFFFF);
            val >>= 32;
        }
        for (; i < aa.Length; i++) {
            result[i] = aa[i];
        }
        // Carry the last round.
        result[i] = (uint)(val & 0xFFFFFFFF);
        return LargeInteger.FromWords(result, sign);
    }

    public static LargeInteger And(LargeInteger a, LargeInteger b) {
        // The result always gets sign 1, whatever the signs of the inputs.
        if (a == Zero || b == Zero) return Zero;
        Int32 i = Math.Min(a.words.Length, b.words.Length);
        uint r = 0;
        // The loop scans from the highest shared word down to the first nonzero AND. That word
        // sets the result length, so the result needs no trimming.
        while (--i >= 0) {
            if ((r = a.words[i] & b.words[i]) > 0)
                break;
        }
        if (i == -1)
            return Zero;

        uint[] x = new uint[i + 1];
        x[i] = r;
        for (--i; i >= 0; --i) {
            x[i] = a.words[i] & b.words[i];
        }
        return new LargeInteger(x, 1);
    }
    public LargeInteger Subtract(LargeInteger a) {
        if (a == 0) return this;
        int t = sign;
        // Zero minus a is -a.
        if (t == 0) return a.Negate();
        int w = a.sign;
        // With opposite signs, a - b equals a + (-b), which then adds the magnitudes.
        if (t > 0 && w < 0) return this.Add(a.Negate());
        else if (t < 0 && w > 0) return this.Add(a.Negate());

        // Subtract the smaller magnitude from the bigger one.
        int newSign;
        uint[] bigger, smaller;
        // With matching signs the larger magnitude comes first. For positives this means this > a.
        // For negatives it means this < a, and then the result keeps the sign of this.
        if ((this > a) == (sign > 0)) { newSign = this.sign; bigger = this.words; smaller = a.words; }
        // Otherwise the result takes the opposite sign.
        else { newSign = -this.sign; bigger = a.words; smaller = this.words; }

        uint[] result = SubtractMagnitudes(bigger, smaller);
        return LargeInteger.FromWords(result, newSign);
    }

    /// <summary>
    /// bigger must have a magnitude at least as large as smaller, or the final borrow is lost. The
    /// result may keep leading zero words.
    /// </summary>
    private static uint[] SubtractMagnitudes(uint[] bigger, uint[] smaller) {
        uint[] result = new uint[bigger.Length];
        Int64 carry = 0;
        int i = 0;
        for (; i < smaller.Length; i++) {
            carry += bigger[i];
            carry -= smaller[i];
            // An arithmetic shift of the signed carry leaves -1 after a borrow and 0 otherwise.
            result[i] = (uint)(carry & 0xFFFFFFFF); carry >>= 32;
        }
        for (; i < bigger.Length && carry < 0; i++) {
            carry += bigger[i];
            result[i] = (uint)(carry & 0xFFFFFFFF); carry >>= 32;
        }
        if (i < bigger.Length) {
            // Copy the rest.
            for (; i < bigger.Length; i++) {
                result[i] = bigger[i];
            }
        }
        return result;
    }
    /// <summary>
    /// Divide two LargeIntegers and remainder.
    /// </summary>
    /// <param name="a">LargeInteger to divide.</param>
    /// <param name="b">LargeInteger to use to divide.</param>
    /// <param name="i">Quotient of the division.</param>
    /// <param name="m">Remainder from the division.</param>
    public static void DivideWithRemainder(LargeInteger a, LargeInteger b, out LargeInteger i, out LargeInteger m) {
        // Division by zero throws, even when a is zero.
        if (b.sign == 0) throw new System.DivideByZeroException();
        if (a.sign == 0) { i = Zero; m = Zero; return; }
        Int32 an = a.words.Length, bn = b.words.Length;
        // If a has fewer words than b, then |a| < |b|, so the quotient is 0 and the remainder is a
        // itself.
        if (an < bn) { i = Zero; m = a; return; } // Dividend is smaller than divisor.

        uint[] q = new uint[a.words.Length - b.words.Length + 1];
        // The dividend is cloned because the divider works in place on rem.
        uint[] rem = (uint[])a.words.Clone();

        Int32 remLen = rem.Length;
        Int32 yhLen;
        NatDivider.Divide(rem, ref remLen, b.words, b.words.Length, q, out yhLen);
        // The remainder takes the sign of the dividend, so % can be negative. ModPositive fixes
        // this for a positive modulus.
        m = FromWordRange(rem, 0, remLen, a.sign);
        i = FromWordRange(q, 0, yhLen, a.sign * b.sign);
    }
    /// <summary>
    /// Divide a LargeInteger by another.
    /// </summary>
    /// <param name="a">LargeInteger to use to divide this instance.</param>
    /// <returns>Quotient of the division.</returns>
    public LargeInteger Divide(LargeInteger a) {
        LargeInteger q, r;
        DivideWithRemainder(this, a, out q, out r);
        return q;
    }
    /// <summary>
    /// Calculate the non-negative remainder for a division.
    /// </summary>
    /// <param name="a">LargeInteger to use to divide this instance.</param>
    /// <returns>Remainder from the division.</returns>
    public LargeInteger ModPositive(LargeInteger a) {
        LargeInteger r = this % a;
        // A negative remainder is shifted once by a into the range [0, a) when a is positive.
        if (r.sign < 0) r += a;
        return r;
    }

    /// <summary>
    /// Extended Euclidean algorithm: computes the coefficients used for the multiplicative inverse.
    /// </summary>
    public static void ExtendedGcd(LargeInteger x, LargeInteger n, out LargeInteger quo, out LargeInteger rem) {
        // The first pass keeps the remainder sequence and stacks each x. The second pass unwinds
        // it to build the Bezout coefficients from the bottom up.
        Stack stk = new Stack();
        while (true) {
            var rr = x.ModPositive(n);
            // The loop ends when n divides x, and then the final n is the gcd. The inverse found
            // is only valid when that gcd is 1.
            if (rr == 0) break;
            stk.Push(x);
            x = n;
            n = rr;
        }
        quo = 0; rem = 1;
        while (stk.Count > 0) {
            n = x;
            x = (LargeInteger)stk.Pop();
            var tmp = rem;
            // Each back step computes the new coefficient as the old one minus the current one
            // times the quotient, using the x/n pair from the matching forward step.
            rem = quo - tmp * (x / n);
            quo = tmp;
        }
    }

    /// <summary>
    /// Generates a positive LargeInteger that is the multiplicative inverse in a given finite field Fp.
    /// </summary>
    /// <param name="n">The finite field Fp.</param>
    /// <returns>A LargeInteger that is the multiplicative inverse.</returns>
    public LargeInteger ModInverse(LargeInteger n) {
        switch (n.sign) {
            case 0:
                throw new ArithmeticException(StringLookup.GetString(126904));
            case 1:
                LargeInteger quo, rem;
                ExtendedGcd(this, n, out quo, out rem);
                // The coefficient can be negative, and adding n once moves it into [0, n).
                if (quo.sign == -1) quo += n;
                return quo;
            default:
                throw new ArithmeticException(StringLookup.GetString(126904));
        }
    }

    /// <summary>
    /// True if this number is even (or zero).
    /// </summary>
    public bool IsEven {
        get {
            // Zero has null words and counts as even.
            return words == null || (words[0] & 1) == 0;
        }
    }


    /// <summary>
    /// Computes the Montgomery constant -this^-1 mod 2^32 for an odd positive modulus.
    /// </summary>
    /// <returns>The Montgomery constant.</returns>
    public UInt64 GetMontgomeryConstant() {
        // The constant only exists for an odd modulus, since an even one has no inverse mod 2^32.
        if (IsEven) throw new ArithmeticException(StringLookup.GetString(125022));
        // This works modulo 2^32, the word size used by MontgomeryReduce, where 4294967296 is
        // 2^32.
        LargeInteger n = 4294967296L;
        // The result is the inverse of -this mod 2^32, which lies in [0, 2^32) and so fits in one
        // or two words.
        var m = Negate().ModPositive(n).ModInverse(n);
        if (m.words == null || m.sign == 0) throw new ArithmeticException(StringLookup.GetString(125003));
        UInt64 res;
        switch (m.words.Length) {
            case 1:
                res = m.words[0];
                break;
            case 2:
                res = (UInt64)m.words[0] + (((UInt64)m.words[1]) << 32);
                break;
            default:
                throw new ArithmeticException(StringLookup.GetString(125042));
        }
        if (sign <= 0) throw new System.NotSupportedException();
        return res;
    }

    /// <summary>
    /// Number of bits needed to represent the magnitude.
    /// </summary>
    public int BitLength() {
        if (words == null) { return 0; }
        int Bit = 0;
        uint b = 0;
        // The loop counts zero words from the top down to the first nonzero word.
        for (int W = 0; W < words.Length; W++) {
            b = words[words.Length - 1 - W];
            if (b != 0) {
                break;
            }
            Bit++;
        }
        Bit = words.Length - 1 - Bit;
        if (b == 0) { return 0; }
        uint mask = 0x80000000;
        // The bit length is the word index times 32 plus the position of the highest set bit plus
        // one. For a top word 0x00000005 at index 1 this gives 32 + 3 = 35.
        for (int j = 31; j >= 0; j--) { if ((b & mask) != 0) { return Bit * 32 + j + 1; } mask = mask >> 1; }
        return 0;
    }
    /// <summary>
    /// Lowest bit set in a LargeInteger.
    /// </summary>
    public int GetLowestSetBit() {
        if (words == null) { return -1; }
        int Bit = 0;
        uint b = 0;
        for (int W = 0; W < words.Length; W++) {
            b = words[W];
            if (b != 0) {
                break;
            }
            Bit++;
        }
        if (b == 0) { return -1; }
        for (int j = 0; j < 32; j++) {
            // lowMasks[j] covers bits 0 to j, so the first j where it hits is the lowest set bit
            // in that word.
            if ((b & lowMasks[j]) != 0) { return Bit * 32 + j; }
        }
        return -1;
    }

    /// <summary>
    /// Keep only the lowest bits of the value.
    /// </summary>
    /// <param name="bitCount">Number of low bits to keep.</param>
    /// <returns>Positive value of the kept bits.</returns>
    public LargeInteger ClearHighBits(int bitCount) {
        // This turns the count into the index of the highest bit to keep. For bitCount 40 it gives
        // word 1 with mask lowMasks[7], which keeps 8 bits.
        bitCount--;
        // Divide by 32 (Int32 size) to see how many Int32 to modify.
        int block = bitCount / 32;
        bitCount = bitCount & 31;
        if (words == null) return this;
        // When the value has no more words than needed it is returned as is, keeping its sign.
        if (words.Length <= block) return this;
        uint[] nums = new uint[block + 1];
        Array.Copy(words, 0, nums, 0, block);
        nums[block] = words[block] & lowMasks[bitCount];
        return FromWords(nums, 1);
    }
    /// <summary>
    /// Shift the number left by whole words.
    /// </summary>
    /// <param name="n">How many 32-bit words to shift left.</param>
    /// <returns>Left-shifted LargeInteger.</returns>
    public LargeInteger ShiftWordsLeft(int n) {
        if (n == 0 || sign == 0) return this;
        // n zero words are placed at the low end, which multiplies the value by 2^(32*n).
        uint[] bval = new uint[words.Length + n];
        words.CopyTo(bval, n);
        return new LargeInteger(bval, sign);
    }

    public LargeInteger ModPow(LargeInteger exponent, LargeInteger modulus) {
        // A zero base returns zero even for exponent 0.
        if (this == 0)
            return this;

        if (exponent.sign == 0)
            return One.ModPositive(modulus);

        // Montgomery multiplication needs an odd modulus.
        if (modulus.IsEven)
            throw new NotSupportedException(StringLookup.GetString(124944));

        // This is the Montgomery constant -modulus^-1 mod 2^32.
        UInt64 montgomeryConstant = modulus.GetMontgomeryConstant();

        return ModPowOdd(exponent, modulus, montgomeryConstant);
    }

    private LargeInteger ModPowOdd(LargeInteger exponent, LargeInteger modulus, UInt64 montgomeryConstant) {
        // odd modulus

        Int32 n = modulus.words.Length;

        // This is the base in Montgomery form: this * 2^(32n) mod modulus, where n is the word count
        // of the modulus.
        LargeInteger r = ShiftWordsLeft(n).ModPositive(modulus);

        if (r == 0) { return 0; }

        // The scratch buffer has n + 2 words: n for the value plus two for carries during
        // reduction.
        uint[] t = new uint[n + 2];

        uint[] u = modulus.PadWords(n);
        // The accumulator starts at 1 in plain form, not Montgomery form. Each Montgomery product
        // with p cancels the R factor, so s ends as the ordinary result.
        uint[] s = (uint[])One.PadWords(n).Clone();
        uint[] p = r.PadWords(n);

        // Exponent bits are scanned from low to high. s takes the current power when the bit is
        // set, and p is then squared.
        for (int i = 0; i < exponent.words.Length; i++) {
            uint ei = exponent.words[i];

            for (Int32 j = 0; j < 32; j++) {
                if (ei != 0) {
                    if ((ei & 1) != 0) {
                        MontgomeryReduce(s, p, u, t, montgomeryConstant);
                    }

                    ei >>= 1;
                }

                // After the last set bit of the top word, no further squaring is needed.
                if (ei == 0 && i == exponent.words.Length - 1) {
                    break;
                }

                MontgomeryReduce(p, p, u, t, montgomeryConstant);

                bool pZero = true;

                for (int k = 0; k < p.Length; k++) {
                    if (p[k] != 0) {
                        pZero = false; break;
                    }
                }

                // Once p reaches zero every later product stays zero, so zero is returned early.
                if (pZero) { return 0; }
            }
        }
        return LargeInteger.FromWords(s, 1);
    }

    private uint[] PadWords(Int32 n) {
        if (words == null)
            return null;

        // Padding never truncates, and asking for fewer words than the value has throws.
        if (n < words.Length)
            throw new InvalidOperationException(StringLookup.GetString(124968));

        // When no padding is needed the internal array is returned. Callers that write to it must
        // not pass a value whose array is shared.
        if (n == words.Length)
            return words;

        uint[] d = new uint[n];
        words.CopyTo(d, 0);
        return d;
    }

    /// <summary>
    /// Computes a += b * n, where a must have n.Length + 2 words so the final carry lands in the
    /// top two words.
    /// </summary>
    static void MultiplyAddWords(uint[] a, UInt64 b, uint[] n) {
        UInt64 c = 0;

        for (int i = 0; i < n.Length; i++) {
            UInt64 d = b * n[i];

            // Adding only the low halves keeps e below 3 * 2^32, so no UInt64 overflow occurs.
            UInt64 e = a[i] + (d & 0xFFFFFFFF) + (c & 0xFFFFFFFF);

            a[i] = (uint)(e & 0xFFFFFFFF);

            c >>= 32;

            c += (d >> 32) + (e >> 32);
        }

        c += a[n.Length];

        a[n.Length] = (uint)(c & 0xFFFFFFFF);
        a[n.Length + 1] = (uint)(c >> 32);
    }

    public static void MontgomeryReduce(uint[] value, uint[] factor, uint[] modulus, uint[] scratch, UInt64 montgomeryConstant) {
        Int32 _len = modulus.Length;

        var tsize = scratch.Length;
        Array.Clear(scratch, 0, tsize);

        for (int i = 0; i < _len; i++) {
            UInt64 bi = value[i];

            // mi makes the lowest word of scratch + value[i]*factor + mi*modulus equal to zero mod
            // 2^32, so the following one-word shift drops no bits.
            UInt64 mi = ((scratch[0] + bi * factor[0]) * montgomeryConstant) & 0xFFFFFFFF;

            MultiplyAddWords(scratch, bi, factor);

            MultiplyAddWords(scratch, mi, modulus);

            // scratch >>= 32

            for (int j = 0; j < scratch.Length - 1; j++) {
                scratch[j] = scratch[j + 1];
            }

            scratch[scratch.Length - 1] = 0;
        }

        // This is a single conditional subtraction. It keeps the result below modulus when it
        // overflowed into the carry word or its low words are not below modulus.
        if (scratch[scratch.Length - 2] != 0 || WordsAtLeast(scratch, modulus)) {
            scratch = SubtractMagnitudes(scratch, modulus);
        }

        Array.Copy(scratch, 0, value, 0, _len);
    }

    private static bool WordsAtLeast(uint[] d, uint[] c) {
        for (int k = c.Length - 1; k >= 0; k--) {
            if (d[k] != c[k]) return d[k] > c[k];
        }
        return true;
    }

    /// <summary>
    /// Convert the LargeInteger value to an Int32.
    /// Values out of range are clamped to Int32.MinValue or Int32.MaxValue.
    /// </summary>
    /// <returns>Int32 value of the LargeInteger.</returns>
    public Int32 ToInt32() {
        if (sign == 0) return 0;
        // Any magnitude above Int32.MaxValue clamps, including -2^31, which maps to MinValue
        // anyway.
        if (words.Length > 1 || words[0] > 2147483647) {
            if (sign < 0) { return Int32.MinValue; } else { return Int32.MaxValue; }
        }
        if (sign < 0)
            return (Int32)(-((UInt32)words[0]));
        return (Int32)words[0];
    }

    /// <summary>
    /// Write a LargeInteger into an array.
    /// </summary>
    /// <param name="outb">Array in which to place output.</param>
    /// <param name="index">Array index to begin outputting bits.</param>
    /// <param name="length">Number of bytes to write.</param>
    public void CopyBytesTo(byte[] outb, int index, Int32 length) {
        NatCodec.CopyWordsToBytes(words, outb, index, length);
    }
    /// <summary>
    /// Write the LargeInteger as big-endian bytes. When <paramref name="signed"/> is true, a leading
    /// sign byte is added where needed and negative values are written in two's complement;
    /// otherwise negative values are not allowed.
    /// </summary>
    public byte[] ToByteArray(bool signed) {
        if (words == null || sign == 0)
            return new byte[1];

        int i = words.Length - 1;

        // h is the byte length of the magnitude: four bytes per lower word plus the significant
        // bytes of the top word.
        int h = i * 4;
        uint val;
        if ((val = words[i]) > 0) {
            if (val <= 0xFF) h++;
            else if (val <= 0xFFFF) h += 2;
            else if (val <= 0xFFFFFF) h += 3;
            else h += 4;
        }
        int fb;
        // fb is the most significant byte. h & 3 gives the byte count of the top word, where 0
        // means all four bytes are used.
        switch (h & 3) {
            case 3: fb = (Int32)words[i] >> 16 & 0xFF; break;
            case 2: fb = (Int32)words[i] >> 8 & 0xFF; break;
            case 1: fb = (Int32)words[i] & 0xFF; break;
            default: fb = (Int32)words[i] >> 24 & 0xFF; break;
        }

        if (sign < 0) {
            if (!signed)
                throw new CryptographicException(StringLookup.GetString(125182));

            // The two's complement value is 2^(8h) + this, which lies in [0, 2^(8h)).
            LargeInteger large = LargeInteger.FromInt((int)1 << 8 * (h % 4)).ShiftWordsLeft(h / 4);
            large = large + this;
            byte[] d = large.ToByteArray(false);
            if (d.Length < h) {
                byte[] padded = new byte[h];
                d.CopyTo(padded, h - d.Length);
                d = padded;
            }

            // A set top bit already marks the value as negative. Otherwise an 0xFF sign byte is
            // prepended.
            if ((d[0] & 0x80) != 0)
                return d;

            byte[] bytes = new byte[d.Length + 1];
            bytes[0] = 0xFF;

            d.CopyTo(bytes, 1);
            return bytes;
        }

        byte[] newBytes;
        Int32 newIndex;
        // For signed output a leading 0x00 is added when the top bit is set, so the value is not
        // read back as negative.
        if (fb >= 0x80 && signed == true) {
            newBytes = new byte[h + 1];
            newIndex = 1;
        } else {
            newBytes = new byte[h];
            newIndex = 0;
        }

        // The partial top word is written first. The fall-through order sends its bytes out most
        // significant first.
        switch (h & 3) {
            case 3:
                newBytes[newIndex] = (byte)((words[i] >> 16) & 0xFF);
                newIndex++;
                goto case 2;
            case 2:
                newBytes[newIndex] = (byte)((words[i] >> 8) & 0xFF);
                newIndex++;
                goto case 1;
            case 1:
                newBytes[newIndex] = (byte)(words[i] & 0xFF);
                newIndex++;
                i--;
                break;
        }
        while (newIndex < newBytes.Length) {
            newBytes[newIndex] = (byte)((words[i] >> 24) & 0xFF);
            newBytes[newIndex + 1] = (byte)((words[i] >> 16) & 0xFF);
            newBytes[newIndex + 2] = (byte)((words[i] >> 8) & 0xFF);
            newBytes[newIndex + 3] = (byte)(words[i] & 0xFF);
            newIndex += 4;
            i--;
        }
        return newBytes;
    }

    /// <summary>
    /// Generate a hex string representing the LargeInteger.
    /// </summary>
    /// <returns>A string of hex characters representing the LargeInteger.</returns>
    public override string ToString() {
        return ToHexString();
    }
    public string ToHexString() {
        if (sign == 0) return StringLookup.GetString(125152);
        StringBuilder res = new StringBuilder();
        for (int i = words.Length - 1; i >= 0; i--) {
            res.Append(words[i].ToString(StringLookup.GetString(125086)));
        }
        // Each word is written at its full fixed width before the leading zeros of the whole
        // string are trimmed. Without fixed width, inner zero digits would be lost.
        string str = res.ToString().TrimStart(new char[] { '0' }).ToUpperInvariant();

        if (sign <= 0) {
            return StringLookup.GetString(21872) + str;
        }
        return str;
    }

    /// <summary>
    /// Generate a random number.
    /// </summary>
    /// <returns>A random number that is not less than minValue and not greater than max.</returns>
    public static LargeInteger RandomInRange(LargeInteger minValue, LargeInteger max) {
        if (minValue == max) return minValue;

        if (minValue > max) {
            throw new ArithmeticException(StringLookup.GetString(125083));
        }

        LargeInteger a = max - minValue;

        // The random bytes cover the full word count of the range, so randomNum can exceed a and
        // is then reduced.
        byte[] bytes = new byte[a.words.Length * 4];

        random.GetBytes(bytes);
        LargeInteger randomNum = FromUnsignedBytes(bytes);

        if (randomNum > a) {
            // After the mod, randomNum lies in [0, a). An exact draw of a is kept because it is
            // not greater than a.
            randomNum = randomNum.ModPositive(a);
        }

        return (minValue + randomNum);
    }
    /// <summary>
    /// Uses Rabin-Miller's test to probable checking if a number is prime.
    /// </summary>
    /// <param name="certainty">
    /// Specifies a limit to the value of the error probability
    /// for the Rabin-Miller test. A minimum limit on the number of tests is ensured
    /// regardless of the value of this parameter.
    /// </param>
    /// <returns>
    /// true if the number passes the test (probable prime).
    /// </returns>
    public bool IsProbablePrime(Int32 certainty) {
        if (words == null || words.Length == 0) return false;
        if (words.Length == 1) {
            // 1 is not prime and 2 is the only even prime, so both are decided before the odd
            // check.
            if (words[0] == 1) return false;
            else if (words[0] == 2) return true;
        }
        // Rabin-Miller test says that given integer x which is subject to the primality test
        // and a: 1 < a < x, x will be a strong probable prime base a or will be a composite integer,
        // where a strong probable prime base a is an odd composite integer x, x-1 = 2^s*m,
        // integer m is odd, s is nonzero positive integer
        // and either a^m = 1 (mod x) or a^(m*2^r) = -1 (mod x) for some r, 0 < r < s.
        if ((words[0] & 1) != 1) { return false; }
        LargeInteger A = this;
        LargeInteger nPrime = (this - 1);
        // This writes n-1 as 2^b * m with m odd.
        Int32 b = nPrime.GetLowestSetBit();
        LargeInteger m = nPrime >> b;

        // The Montgomery constant for the candidate is computed once and reused for every round.
        UInt64 B = A.GetMontgomeryConstant();

        // certainty + 1 rounds run, each with a fresh random base in [2, n-1].
        for (Int32 i = 0; i <= certainty; i++) {
            LargeInteger c = LargeInteger.RandomInRange(Two, nPrime);
            LargeInteger z = c.ModPowOdd(m, A, B);

            if (z != 1 && z != nPrime) {
                Boolean s = false;
                for (Int32 j = 1; j <= b; j++) {
                    // Each squaring checks the next power a^(m*2^j). Reaching 1 without first
                    // reaching n-1 proves the number is composite.
                    z = z.ModPowOdd(Two, A, B);
                    if (z == nPrime) {
                        s = true;
                        break;
                    }
                    if (z == 1) {
                        return false;
                    }
                }
                if (s == false) {
                    return false;
                }
            }
        }
        return true;
    }

    static LargeInteger() {
        // All RandomInRange calls share this generator, so it must be set before any random value
        // is drawn.
        random = FeatureFlags2.CreateRandomGenerator();
    }
}
