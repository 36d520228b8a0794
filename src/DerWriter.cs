/*
 * Writes trees of ASN.1 nodes as BER/DER bytes and defines the node types that hold built or
 * decoded values. Nodes call back into DerWriter through Accept, and primitives end up in
 * WritePrimitive, which writes an identifier byte, a length and the content. The writer keeps two
 * pieces of state across calls: a one-shot tag override that the next identifier byte consumes,
 * and a depth counter that chooses between definite lengths (children buffered through a temporary
 * writer) and indefinite lengths (0x80 ending in two zero bytes). Node classes collect content
 * through WriteTag, WriteContent and Close2, and their static Decode helpers hand that work to
 * Asn1DecodingStream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Serializes nodes to a stream. Every encoding helper here writes only single-byte identifiers, so
/// tag numbers and overrides must fit in the low five bits.
/// </summary>
internal class DerWriter 
{
    Stream stream;

    /// <summary>
    /// Zero makes constructed values use indefinite length. A positive value (after EnterDepth) or
    /// -1 (on internal clone writers) makes them buffer their children and write a definite length.
    /// A negative value also turns EnterDepth and ExitDepth into no-ops.
    /// </summary>
    int defLengthLimit;

    /// <summary>
    /// -1 means no override. Otherwise it holds a tag number that replaces the class bits of the
    /// next identifier byte written, and it is then reset to -1.
    /// </summary>
    int forceExplicitTag = -1;

    public DerWriter(Stream stream) 
{
        if (stream == null) {
            throw new ArgumentNullException(StringLookup.GetString(9072));
        }

        this.stream = stream;
        forceExplicitTag = -1;
    }

    /// <summary>
    /// Detaches the stream. Clone writers call this before their MemoryStream is disposed.
    /// </summary>
    public void ReleaseStream() 
{
        stream = null;
    }

    /// <summary>
    /// Uses the short form below 128 and the long form otherwise. For example, 300 (0x012C) gives
    /// big-endian bytes 00 00 01 2C, so index stops at 2 and the output is 0x82 0x01 0x2C.
    /// </summary>
    public void WriteLength(int length) 
{
        if (length < 128) {
            stream.WriteByte((byte)length);
            return;
        }

        // BitConverter gives least-significant-first bytes on little-endian platforms, so
        // reversing them puts the most significant byte first.
        var bytes = BitConverter.GetBytes(length);

        Array.Reverse(bytes, 0, bytes.Length);

        int index;
        for (index = 0; index < 4; index++) {
            if (bytes[index] != 0)
                break;
        }

        // 0x84 - index equals 0x80 plus the count of remaining nonzero-led bytes, which is the
        // long-form length-of-length byte.
        stream.WriteByte((byte)(0x84 - index));
        stream.Write(bytes, index, 4 - index);
    }

    /// <summary>
    /// Raises the counter so constructed values switch to definite length. When the counter is
    /// negative, nothing changes.
    /// </summary>
    public void EnterDepth() 
{
        if (defLengthLimit < 0) {
            return;
        }

        defLengthLimit++;
    }

    /// <summary>
    /// Undoes EnterDepth, and throws if the counter is already zero. Calls must pair with
    /// EnterDepth.
    /// </summary>
    public void ExitDepth() 
{
        if (defLengthLimit < 0) {
            return;
        }

        if (defLengthLimit == 0) {
            throw new CryptographicException(StringLookup.GetString(90329));
        }

        defLengthLimit--;
    }

    /// <summary>
    /// Encodes each node on its own and collects the results in a SortedSet, so order follows
    /// ContentNode's comparison of the encodings. WriteConstructed then visits the returned items
    /// as nodes.
    /// </summary>
    static IEnumerable SortNodes(
        IEnumerable src) 
{
        var ret = new SortedSet<ContentNode>();

        foreach (IAsn1Node node in src) {
            var encoded = Encode(node);
            ret.Add(new ContentNode(encoded));
        }

        return ret;
    }

    public void WriteSequence(
        IEnumerable<IAsn1Node> nodes) 
{
        WriteConstructed(Asn1Type.Sequence, nodes);
    }

    public void WriteSequenceItems(
        params IAsn1Node[] nodes) 
{
        WriteConstructed(Asn1Type.Sequence, nodes);
    }

    /// <summary>
    /// Writes a constructed value with the given tag, or with a pending context override, around
    /// the given children. The depth counter picks the length form.
    /// </summary>
    public void WriteConstructed(
        Asn1Type tag,
        IEnumerable nodes) 
{
        if (nodes == null)
            throw new ArgumentNullException(StringLookup.GetString(90270));

        byte first;

        // With an override n the byte becomes 0xA0+n, for example n=1 gives 0xA1. The override is
        // cleared before any child is visited, so children keep their own tags.
        if (forceExplicitTag >= 0) {
            first = (byte)(0xa0 + forceExplicitTag);
            forceExplicitTag = -1;
        } else {
            first = (byte)((byte)0x20 | (byte)tag);
        }

        // Definite form. Sorting for SET happens only on this path.
        if (defLengthLimit != 0) {
            if (tag == Asn1Type.Set) {
                nodes = SortNodes(nodes);
            }

            using (var buffer = new MemoryStream()) {
                // A clone at -1 encodes every nested level with definite lengths, so the buffer's
                // size is the exact content length.
                var cloneWriter = new DerWriter(buffer);

                cloneWriter.defLengthLimit = -1;

                foreach (IAsn1Node node in nodes) {
                    node.Accept(cloneWriter);
                }

                cloneWriter.ReleaseStream();

                stream.WriteByte(first);

                WriteLength((int)(buffer.Length));
                // GetBuffer can be longer than the data, so only buffer.Length bytes are copied.
                stream.Write(buffer.GetBuffer(), 0, (int)(buffer.Length));
            }

            return;
        }

        // Indefinite form. Children are written straight to this stream with this writer, so
        // nested constructed values also stay indefinite while the counter is zero.
        stream.WriteByte(first);
        stream.WriteByte((byte)0x80);

        foreach (IAsn1Node node in nodes) {
            node.Accept(this);
        }

        // End-of-contents marker that closes the indefinite length.
        stream.WriteByte(0);
        stream.WriteByte(0);
    }

    public void WriteNode(
        IAsn1Node node) 
{
        if (node == null) {
            throw new ArgumentNullException(StringLookup.GetString(27376));
        }

        node.Accept(this);
    }

    /// <summary>
    /// Writes the node with its own identifier byte replaced by a context-specific one, keeping its
    /// constructed bit. Throws if another override is already pending.
    /// </summary>
    public void WriteExplicit(
        int tag,
        IAsn1Node node) 
{
        if (node == null) {
            throw new ArgumentNullException(StringLookup.GetString(27376));
        }

        if (forceExplicitTag != -1) {
            throw new CryptographicException(StringLookup.GetString(90264));
        }

        forceExplicitTag = tag;
        node.Accept(this);
        // Cleared again in case the node's Accept never wrote an identifier byte.
        forceExplicitTag = -1;
    }

    /// <summary>
    /// Wraps the node in a constructed context tag 0xA0+tag. Throws if an override is already
    /// pending.
    /// </summary>
    public void WriteContextNode(
        int tag,
        IAsn1Node node) 
{
        if (node == null) {
            throw new ArgumentNullException(StringLookup.GetString(27376));
        }

        if (forceExplicitTag != -1) {
            throw new CryptographicException(StringLookup.GetString(90287));
        }

        // Asn1Node children get a real explicit wrapper. The outer length is the child's whole
        // encoding (tag, length and content) from GetEncodedLength, and the child then writes its
        // own header.
        if (node is Asn1Node) {
            var child = (Asn1Node)node;

            stream.WriteByte((byte)(0xa0 + tag));
            WriteLength(child.GetEncodedLength());
            child.Accept(this);

            return;
        }

        // Other nodes go through WriteConstructed. The override becomes the wrapper's identifier
        // byte and the node is its single child, so at depth zero this wrapper uses indefinite
        // length.
        forceExplicitTag = tag;

        WriteConstructed(
            Asn1Type.Sequence,
            new IAsn1Node[] { node });
    }

    /// <summary>
    /// Copies an already encoded value. With a pending override only the first byte is rewritten,
    /// so encoded must then be non-empty.
    /// </summary>
    public void WriteEncodedBytes(
        byte[] encoded) 
{
        if (encoded == null) {
            throw new ArgumentNullException(StringLookup.GetString(20084));
        }

        if (forceExplicitTag < 0) {
            stream.Write(encoded, 0, encoded.Length);

            return;
        }

        // Keeps the constructed bit, sets the context class and adds the tag number. For example,
        // 0x30 with override 2 gives 0x20, then 0xA0, then 0xA2.
        byte first = encoded[0];
        first &= 0x20;
        first |= 0x80;
        first += (byte)forceExplicitTag;
        stream.WriteByte(first);

        stream.Write(encoded, 1, encoded.Length - 1);
        forceExplicitTag = -1;
    }

    /// <summary>
    /// Writes identifier, length and all bytes of content. A pending override is applied as in
    /// WriteEncodedBytes and consumed.
    /// </summary>
    public void WritePrimitive(
        Asn1Type tag,
        byte[] content) 
{
        if (content == null) {
            throw new ArgumentNullException(StringLookup.GetString(20084));
        }

        int first;

        if (forceExplicitTag < 0) {
            first = (int)tag;
        } else {
            // A tag value of 0x04 with override 0 gives 0x00, then 0x80, then 0x80.
            first = (int)tag;
            first &= 0x20;
            first |= 0x80;
            first += forceExplicitTag;
            forceExplicitTag = -1;
        }

        stream.WriteByte((byte)first);
        WriteLength(content.Length);
        stream.Write(content, 0, content.Length);
    }

    /// <summary>
    /// Works like WritePrimitive, but the length comes from content.Length and the bytes come from
    /// content.WriteValueToStream.
    /// </summary>
    public void WriteEncodable(
        Asn1Type tag,
        BufferedStream content) 
{
        if (content == null) {
            throw new ArgumentNullException(StringLookup.GetString(29800));
        }

        int first;

        if (forceExplicitTag < 0) {
            first = (int)tag;
        } else {
            first = (int)tag;
            first &= 0x20;
            first |= 0x80;
            first += forceExplicitTag;
            forceExplicitTag = -1;
        }

        stream.WriteByte((byte)first);
        WriteLength((int)content.Length);
        content.WriteValueToStream(stream);
    }

    /// <summary>
    /// Returns the complete encoding of one node as a new array, with definite lengths at every
    /// level because the clone writer is set to -1.
    /// </summary>
    public static byte[] Encode(
        IAsn1Node node) 
{
        if (node == null) {
            throw new ArgumentNullException(StringLookup.GetString(27376));
        }

        using (var buffer = new MemoryStream()) {
            var cloneWriter = new DerWriter(buffer);

            cloneWriter.defLengthLimit = -1;

            node.Accept(cloneWriter);
            cloneWriter.ReleaseStream();

            return buffer.ToArray();
        }
    }
}

// Base class for ASN.1 nodes.
internal abstract class Asn1Node : IAsn1Node 
{
    Asn1Type tag;

    /// <summary>
    /// Created by WriteTag for constructed encodings. It stays null until then.
    /// </summary>
    private WrapperNode current;

    /// <summary>
    /// Receives a chunk of decoded content bytes.
    /// </summary>
    public abstract void WriteContent(byte[] source, int start, int len);

    /// <summary>
    /// Finishes content collection after the last chunk.
    /// </summary>
    public abstract void Close2();

    public abstract void Accept(DerWriter berWriter);

    public abstract int Length {
        get;
    }

    public Asn1Type Tag {
        get { return tag; }
    }

    protected Asn1Node(Asn1Type tag) 
{
        this.tag = tag;
    }

    /// <summary>
    /// A constructed encoding makes AddChild return a wrapper that feeds inner content back into
    /// this node. Otherwise AddChild returns whatever wrapper was set before, which is null if none
    /// was.
    /// </summary>
    public virtual void WriteTag(
        Asn1Type tag,
        bool constructed,
        int tagNo) 
{
        this.tag = tag;

        if (constructed) {
            current = new WrapperNode(this);
        }
    }

    /// <summary>
    /// Returns the wrapper created by the last constructed WriteTag, so inner segments are fed back
    /// into this node. Without one it returns null.
    /// </summary>
    public virtual IAsn1Node AddChild(
        Asn1Type tag,
        bool constructed,
        int tagNo) 
{
        return current;
    }

    /// <summary>
    /// Adds the header size that WriteLength and a one-byte identifier produce. For example, Length
    /// 300 needs 0x82 plus two bytes, giving 300+4=304. Length 100 gives 102.
    /// </summary>
    public int GetEncodedLength() 
{
        int size = Length;

        if (size < 128) {
            return size + 2;
        }

        if (size < 256) {
            return size + 3;
        }

        if (size < 65536) {
            return size + 4;
        }

        if (size < 0x1000000) {
            return size + 5;
        }

        return size + 6;
    }

    #region Inner type: WrapperNode

    /// <summary>
    /// Stands in for inner segments of a constructed encoding. Their content is appended to the
    /// owner, and everything else is ignored.
    /// </summary>
    protected class WrapperNode : IAsn1Node 
{
        readonly Asn1Node owner;

        public void WriteTag(
            Asn1Type tag,
            bool constructed,
            int tagNo) 
{
        }

        public WrapperNode(Asn1Node owner) 
{
            this.owner = owner;
        }

        /// <summary>
        /// Rejects any deeper nesting inside a constructed encoding.
        /// </summary>
        public IAsn1Node AddChild(
            Asn1Type tag,
            bool constructed,
            int tagNo) 
{
            throw new CryptographicException(StringLookup.GetString(90438));
        }

        public void WriteContent(byte[] buffer, int offset, int count) 
{
            owner.WriteContent(buffer, offset, count);
        }

        public void Close2() 
{
        }

        /// <summary>
        /// Writes nothing, because the content already belongs to the owner.
        /// </summary>
        void IAsn1Node.Accept(DerWriter writer) 
{
        }
    }

    #endregion
}

/// <summary>
/// Node whose value is a flat byte array. The array may be over-allocated while content streams in,
/// so rawLength counts the valid bytes.
/// </summary>
internal abstract class PrimitiveNode : Asn1Node 
{
    byte[] raw;

    int rawLength;

    /// <summary>
    /// Leaves the tag as default so that a later WriteTag sets it during decoding.
    /// </summary>
    protected PrimitiveNode()
        : base(default(Asn1Type))
{
    }

    /// <summary>
    /// Stores the given array itself, so later changes to it show up in this node.
    /// </summary>
    protected PrimitiveNode(
        Asn1Type tag,
        byte[] raw) : base(tag) 
{
        this.raw = raw;
        rawLength = raw.Length;
    }

    /// <summary>
    /// Before Close2 this array may be longer than Length.
    /// </summary>
    public byte[] Content 
{
        get { return raw; }
    }

    /// <summary>
    /// Starting a new tag discards any earlier content.
    /// </summary>
    public override void WriteTag(
        Asn1Type tag,
        bool constructed,
        int tagNo) 
{
        raw = null;
        rawLength = 0;
        base.WriteTag(tag, constructed, tagNo);
    }

    #region IAsn1Node Members

    /// <summary>
    /// The first chunk allocates exactly len bytes. Later chunks grow the buffer only when needed.
    /// </summary>
    public override void WriteContent(
        byte[] source,
        int start,
        int len) 
{
        if (raw == null) {
            raw = new byte[len];
        } else {
            var newRawLength = rawLength + len;

            if (newRawLength > raw.Length) {
                var newLength = newRawLength;

                // Capacity at least doubles. Above 4095 it is rounded to the smallest multiple of
                // 4096 strictly above it. For example, 3000 bytes plus 200 needs 3200, doubling
                // gives 6000, and (6000|4095)+1 = 8192.
                newLength = Math.Max(raw.Length * 2, newLength);

                if (newLength > 4095) {
                    newLength = (newLength | 4095) + 1;
                }

                var newRaw = new byte[newLength];
                raw.CopyTo(newRaw, 0);

                raw = newRaw;
            }
        }

        Array.Copy(source, start, raw, rawLength, len);
        rawLength += len;
    }

    /// <summary>
    /// Trims the buffer to exactly rawLength. With no content at all it becomes an empty array. Run
    /// this before Accept or Content, which use the whole array.
    /// </summary>
    public override void Close2() 
{
        if (raw == null) {
            raw = new byte[0];
            return;
        }

        if (raw.Length == rawLength) {
            return;
        }

        var shortened = new byte[rawLength];
        Array.Copy(raw, 0, shortened, 0, rawLength);
        raw = shortened;
    }

    public override int Length 
{
        get { return rawLength; }
    }

    /// <summary>
    /// Writes the raw array under the current tag, or under a pending override.
    /// </summary>
    public override void Accept(DerWriter berWriter) 
{
        berWriter.WritePrimitive(Tag, raw);
    }

    #endregion

    /// <summary>
    /// Returns the standalone encoding of this node.
    /// </summary>
    public byte[] EncodeToBytes() 
{
        return DerWriter.Encode(this);
    }
}

// ASN.1 INTEGER node
internal class IntegerValue : PrimitiveNode 
{
    /// <summary>
    /// Used by Decode, which sets tag and content afterwards.
    /// </summary>
    public IntegerValue()
    {
    }

    /// <summary>
    /// Copies the caller's bytes as they are. Clone throws on null.
    /// </summary>
    public IntegerValue(
        byte[] value) : base(
        Asn1Type.Integer,
        Clone(value)) 
{
    }

    /// <summary>
    /// Stores the bytes that LargeInteger's ToByteArray(true) produces for the number.
    /// </summary>
    public IntegerValue(
        int value) : base(
        Asn1Type.Integer,
        GetNumberBigEndianBytes(value)) 
{
    }

    /// <summary>
    /// Reads value as signed or unsigned, then re-serializes it through the byte-array constructor.
    /// </summary>
    public IntegerValue(
        byte[] value,
        bool isSigned) : this(
        (isSigned
                ? LargeInteger.FromSignedBytes(value)
                : LargeInteger.FromUnsignedBytes(value))
            .ToByteArray(true)) 
{
    }

    static byte[] Clone(byte[] value) 
{
        if (value == null) {
            throw new ArgumentNullException(StringLookup.GetString(8531));
        }

        return (byte[])value.Clone();
    }

    static byte[] GetNumberBigEndianBytes(
        int number) 
{
        return ((LargeInteger)number).ToByteArray(true);
    }

    /// <summary>
    /// Rejects any tag other than a primitive INTEGER before the base resets the content.
    /// </summary>
    public override void WriteTag(
        Asn1Type tag,
        bool constructed,
        int tagNo) 
{
        Asn1DecodingStream.ValidateTagType(
            Asn1Type.Integer,
            tag,
            constructed);

        base.WriteTag(tag, constructed, tagNo);
    }

    #region Value conversions

    /// <summary>
    /// Treats the content as a signed number.
    /// </summary>
    public int ToInt32() 
{
        return LargeInteger.FromSignedBytes(Content).ToInt32();
    }

    /// <summary>
    /// Parses one complete encoding into a new node.
    /// </summary>
    public static IntegerValue Decode(
        byte[] value) 
{
        var node = new IntegerValue();

        Asn1DecodingStream.Decode(
            node,
            value,
            0,
            value.Length);

        return node;
    }

    /// <summary>
    /// Delegates to ByteArrayUtilities to drop leading zero bytes.
    /// </summary>
    public static byte[] GetCanonicalBytes(
        byte[] source) 
{
        return ByteArrayUtilities.TrimLeadingZeros(source);
    }

    /// <summary>
    /// Delegates to ByteArrayUtilities to produce a fixed-length slice, passing the flag that makes
    /// it raise cryptographic exceptions.
    /// </summary>
    public static byte[] ExtractBytes(
        byte[] source,
        int start,
        int length) 
{
        return ByteArrayUtilities.ToFixedLength(
            source,
            start,
            length,
            FeatureFlags2.CreateCryptographicException);
    }

    public static bool AreEqual(
        byte[] source,
        byte[] dest) 
{
        return ByteArrayUtilities.ArrayEquals(source, dest);
    }

    #endregion
}

// ASN.1 UTCTime / GeneralizedTime node
internal class TimeValue : PrimitiveNode 
{
    public TimeValue()
    {
    }
    
    /// <summary>
    /// Converts to UTC, then chooses the tag and the ASCII text from the same instant.
    /// </summary>
    public TimeValue(
        DateTime dt) : base(
        GetTimeType(dt), EncodeTime(dt)) 
{
    }

    // PKIX 4.1.2.5.1: if year < 2050 then UTCTime
    static Asn1Type GetTimeType(
        DateTime dt) 
{
        var utc = dt.ToUniversalTime();

        if (utc.Year < 2050) {
            return Asn1Type.UtcTime;
        }

        return Asn1Type.GeneralizedTime;
    }

    static byte[] EncodeTime(
        DateTime dt) 
{
        var utc = dt.ToUniversalTime();

        var str = new StringBuilder();
        // Recomputed from the already-UTC value, so this check agrees with the tag chosen by the
        // constructor.
        var resTag = GetTimeType(utc);

        if (resTag == Asn1Type.UtcTime) {
            StringBuilderExtensions.AppendFormatted(str, StringLookup.GetString(90374), utc);
        } else {
            StringBuilderExtensions.AppendFormatted(str, StringLookup.GetString(90421), utc);
        }

        // Every encoded time ends in Z, marking UTC.
        str.Append('Z');

        return TextEncodings.AsciiEncoding.GetBytes(str.ToString());
    }

    public override void WriteTag(
        Asn1Type tag,
        bool constructed,
        int tagNo) 
{
        Asn1DecodingStream.ValidateTagType(
            Asn1Type.AnyTime,
            tag,
            constructed);

        base.WriteTag(tag, constructed, tagNo);
    }

    #region Conversion methods

    public override string ToString() 
{
        return ToDateTime().ToString(StringLookup.GetString(29617));
    }

    /// <summary>
    /// Splits the text at the first Z, + or -. Everything before that point holds the date digits.
    /// Throws if TryConvert rejects the text.
    /// </summary>
    public DateTime ToDateTime() 
{
        var bytes = Content;

        var st = TextEncodings.AsciiEncoding.GetString(bytes, 0, bytes.Length);
        var zi = st.IndexOfAny(new [] { 'Z', '+', '-' } );

        int sl;
        TimeZoneKind tzt;

        if (zi < 0) {
            sl = st.Length;
            tzt = TimeZoneKind.Unspecified;
        } else {
            char c = st[zi];

            switch (c) {
            case 'Z':
                tzt = TimeZoneKind.Utc;
                break;
            case '+':
                tzt = TimeZoneKind.Positive;
                break;
            case '-':
                tzt = TimeZoneKind.Negative;
                break;
            default:
                throw new InvalidOperationException(StringLookup.GetString(90402));
            }

            sl = zi;
        }

        DateTime ret;

        if (TryConvert(st, sl, tzt, out ret)) {
            return ret;
        }

        // The error message depends on whether the tag is GeneralizedTime.
        if (Tag != Asn1Type.GeneralizedTime) {
            throw new CryptographicException(StringLookup.GetString(90575));
        }

        throw new CryptographicException(StringLookup.GetString(90608));
    }

    /// <summary>
    /// Fills ints as year, month, day, hour, minute, second, millisecond, offset hours and offset
    /// minutes. Unparsed slots stay zero. Returns false on any bad shape or value.
    /// </summary>
    bool TryConvert(
        string st,
        int sl,
        TimeZoneKind tzt,
        out DateTime result) 
{
        result = DateTime.MinValue;

        var ints = new int[9];

        // An offset must be exactly four digits after the sign.
        if ((tzt == TimeZoneKind.Positive || tzt == TimeZoneKind.Negative) && st.Length != sl + 5) {
            return false;
        }

        if (Tag != Asn1Type.GeneralizedTime) {
            // UTCTime: YYMMDDhhmm[ss]
            // for YY < 50, the year is 20YY
            // for YY >= 50, the year is 19YY
            if (sl == 10 || sl == 12) {
                try {
                    var idx = 0;

                    // first numeric pair is year
                    for (var j = 0; j < sl; j += 2) {
                        ints[idx++] = int.Parse(
                            st.Substring(j, 2),
                            CultureInfo.InvariantCulture);
                    }
                } catch (FormatException) {
                    return false;
                }

                // Two-digit years pivot at 50. For example, "491231235959Z" gives 49, which
                // becomes 2049, and "500101000000Z" becomes 1950.
                if (ints[0] < 50) {
                    ints[0] += 2000;
                } else {
                    ints[0] += 1900;
                }
            } else {
                return false;
            }
        } else {
            // GeneralizedTime: YYYYMMDDhh[mm[ss[.fff]]]
            if (
                (sl == 10 || sl == 12 || sl == 14 || sl == 18)
                    ? false
                    : true) {
                return false;
            }

            // Length 18 means 14 digits, a dot and three fraction digits, such as
            // "20501231235959.123", with 123 taken as milliseconds.
            if (sl == 18 && st[14] != '.') {
                return false;
            }

            try {
                // first four digits are the year
                ints[0] = int.Parse(
                    st.Substring(0, 4),
                    CultureInfo.InvariantCulture);

                int idx = 1;

                // Stops at sl. For length 10 only month, day and hour are filled, and minutes and
                // seconds stay 0.
                for (
                    var j = 4 ;
                    (j < 14) && (j < sl) ;
                    j += 2) {

                    ints[idx++] = int.Parse(
                        st.Substring(j, 2),
                        CultureInfo.InvariantCulture);
                }

                if (sl == 18) {
                    ints[6] = int.Parse(
                        st.Substring(15, 3),
                        CultureInfo.InvariantCulture);
                }
            } catch (FormatException) {
                return false;
            }
        }

        // Offset digits follow the sign. For "+0130", ints[7]=1 and ints[8]=30.
        if (tzt == TimeZoneKind.Positive || tzt == TimeZoneKind.Negative) {
            try {
                ints[7] = int.Parse(
                    st.Substring(sl + 1, 2),
                    CultureInfo.InvariantCulture);

                ints[8] = int.Parse(
                    st.Substring(sl + 3, 2),
                    CultureInfo.InvariantCulture);
            } catch (FormatException) {
                return false;
            }
        }

        #region fix broken dates

        bool is60seconds = false;

        // DateTime rejects second 60, so the time is built at :00 and a minute is added. For
        // example, 23:59:60 becomes 00:00:00 of the next day.
        if (ints[5] == 60) {
            ints[5] = 0;

            is60seconds = true;
        }

        #endregion

        try {
            // A month, day or time out of range throws ArgumentException, which is caught below
            // and turned into false.
            var ret = new DateTime(
                ints[0],
                ints[1],
                ints[2],
                ints[3],
                ints[4],
                ints[5],
                ints[6],
                tzt == TimeZoneKind.Unspecified
                    ? DateTimeKind.Unspecified
                    : DateTimeKind.Utc);

            if (is60seconds) {
                ret = ret.AddMinutes(1.0);
            }

            switch (tzt) {
            case TimeZoneKind.Unspecified:
                result = ret;
                return true;
            case TimeZoneKind.Utc:
                // UTC results and offset results are returned in local time. Text with no zone is
                // returned unconverted.
                result = ret.ToLocalTime();
                return true;
            case TimeZoneKind.Positive:
                // Subtracting a positive offset reaches UTC. For example, 12:00 at +0130 becomes
                // 10:30 UTC.
                result = ret.AddHours(-ints[7])
                    .AddMinutes(-ints[8])
                    .ToLocalTime();
                return true;
            case TimeZoneKind.Negative:
                result = ret.AddHours(ints[7])
                    .AddMinutes(ints[8])
                    .ToLocalTime();
                return true;
            default:
                throw new InvalidOperationException(StringLookup.GetString(90402));
            }
        } catch (ArgumentException) {
        }

        // Reached only when DateTime rejected the components.
        return false;
    }

    #endregion

    /// <summary>
    /// Parses one complete encoding into a new node.
    /// </summary>
    public static TimeValue Decode(
        byte[] value) 
{
        var node = new TimeValue();

        Asn1DecodingStream.Decode(
            node,
            value,
            0,
            value.Length);

        return node;
    }

    private enum TimeZoneKind 
{
        Unspecified, // ... [no zone]
        Utc, // ...Z [UTC]
        Positive, // ...+nnnn
        Negative, // ...-nnnn
    }
}

// node for ASN.1 string types.
internal class StringValue : PrimitiveNode 
{
    /// <summary>
    /// Set only by WriteTag. It stays null for tags without a mapping and for nodes built by the
    /// tag-and-bytes constructor.
    /// </summary>
    Encoding encoding;

    /// <summary>
    /// Filled by Close2 when an encoding is known, and null otherwise.
    /// </summary>
    string cachedString;

    public StringValue(
        Asn1Type tag,
        byte[] value) : base(tag, value)
    {
    }

    public StringValue()
    {
    }

    /// <summary>
    /// Checks that the tag is a string type, then picks a text encoding for it.
    /// </summary>
    public override void WriteTag(
        Asn1Type tag,
        bool constructed,
        int tagNo) 
{
        Encoding tmpEnc;

        Asn1DecodingStream.ValidateTagType(
            Asn1Type.AnyString,
            tag,
            constructed);

        switch (tag) {
        case Asn1Type.PrintableString:
        case Asn1Type.IA5String:
            tmpEnc = TextEncodings.AsciiEncoding;
            break;
        case Asn1Type.Utf8String:
            tmpEnc = Encoding.UTF8;
            break;
        case Asn1Type.T61String:
            tmpEnc = TextEncodings.GetEncodingByName(StringLookup.GetString(48213));
            break;
        case Asn1Type.BmpString:
            tmpEnc = Encoding.BigEndianUnicode;
            break;
        // Other string tags get no encoding, so Text stays null and ToString returns an empty
        // string.
        default:
            tmpEnc = null;
            break;
        }
        

        encoding = tmpEnc;
        base.WriteTag(tag, constructed, tagNo);
    }

    /// <summary>
    /// Trims the content first, so decoding sees exactly the received bytes.
    /// </summary>
    public override void Close2() 
{
        base.Close2();

        if (encoding != null) {
            cachedString = encoding.GetString(Content, 0, Content.Length);
        }
    }

    public string Text 
{
        get { return cachedString; }
    }

    public override string ToString() 
{
        return cachedString ?? "";
    }

    public static StringValue Decode(
        byte[] value) 
{
        var node = new StringValue();

        Asn1DecodingStream.Decode(
            node,
            value,
            0,
            value.Length);

        return node;
    }
}

// ASN.1 NULL node
internal class NullValue : PrimitiveNode 
{
    /// <summary>
    /// NULL always has empty content.
    /// </summary>
    public NullValue() : base(Asn1Type.Null, new byte[0])
    {
    }

    public override void WriteTag(
        Asn1Type tag,
        bool constructed,
        int tagNo) 
{
        Asn1DecodingStream.ValidateTagType(Asn1Type.Null, tag, constructed);
        base.WriteTag(tag, constructed, tagNo);
    }

    /// <summary>
    /// Returns a fixed text from StringLookup.
    /// </summary>
    public override string ToString() 
{
        return StringLookup.GetString(90501);
    }
}

// ASN.1 OCTET STRING node
internal class OctetStringValue : PrimitiveNode 
{
    /// <summary>
    /// Used by Decode, which sets tag and content afterwards.
    /// </summary>
    internal OctetStringValue()
    {
    }

    /// <summary>
    /// Copies the whole array.
    /// </summary>
    public OctetStringValue(
        byte[] value) : this(value, true) 
{
    }

    /// <summary>
    /// Copies count bytes starting at offset into a new array.
    /// </summary>
    public OctetStringValue(
        byte[] value,
        int offset,
        int length) : this(
        Clone(value, offset, length),
        true) 
{
    }

    /// <summary>
    /// When clone is false, the caller's array is shared with this node.
    /// </summary>
    public OctetStringValue(
        byte[] source,
        bool clone) : base(
        Asn1Type.OctetString,
        clone
            ? Clone(source, 0, source.Length)
            : source) 
{
    }

    /// <summary>
    /// Throws on null. Array.Copy throws if offset and count fall outside source.
    /// </summary>
    static byte[] Clone(
        byte[] source,
        int offset,
        int count) 
{
        if (source == null) {
            throw new ArgumentNullException(StringLookup.GetString(8531));
        }

        var output = new byte[count];
        Array.Copy(source, offset, output, 0, count);

        return output;
    }

    public override void WriteTag(
        Asn1Type tag,
        bool constructed,
        int tagNo) 
{
        Asn1DecodingStream.ValidateTagType(Asn1Type.OctetString, tag, constructed);
        base.WriteTag(tag, constructed, tagNo);
    }

    public static OctetStringValue Decode(
        byte[] value) 
{
        var node = new OctetStringValue();

        Asn1DecodingStream.Decode(
            node,
            value,
            0,
            value.Length);

        return node;
    }
}
