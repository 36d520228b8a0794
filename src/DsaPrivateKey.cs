/*
 * Holds a DSA private key as six integers (version, p, q, g, y, x) and converts it between DER,
 * .NET DSAParameters and a pair of length-prefixed binary blobs. The constructors fill the fields
 * either from DSAParameters or from two readers, and ToDsaParameters turns them back into
 * DSAParameters. GetAlgorithmIdentifier and GetPrivateKey split the key into the domain parameters
 * and the bare x. During decoding the IAsn1Node members hand each sequence element to its field by
 * position, and Close2 rejects a sequence that stopped before x. Accept writes the same six
 * integers in the same order.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal class DsaPrivateKey : IAsn1Node
{
    /// <summary>
    /// Set only when AddChild hands out the sixth element (x); Close2 reads it to detect a
    /// truncated sequence.
    /// </summary>
    private bool _complete;
    /// <summary>
    /// These initializers give the parameterless decoding constructor empty nodes for AddChild to
    /// fill; the other constructors replace every one of them.
    /// </summary>
    private readonly IntegerValue _version = new IntegerValue();
    private readonly IntegerValue _p = new IntegerValue();
    private readonly IntegerValue _q = new IntegerValue();
    private readonly IntegerValue _g = new IntegerValue();
    private readonly IntegerValue _y = new IntegerValue();
    private readonly IntegerValue _x = new IntegerValue();

    public DsaPrivateKey()
    {
    }

    /// <summary>
    /// Reads a 4-byte big-endian length and then that many bytes. For example, the bytes 00 00 00
    /// 14 give a length of 20. On a little-endian machine the bytes are reversed first, so that
    /// BitConverter reads them in big-endian order.
    /// </summary>
    private static byte[] ReadBlob(BinaryReader reader)
    {
        byte[] lengthBytes = reader.ReadBytes(4);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(lengthBytes, 0, lengthBytes.Length);
        }
        int length = BitConverter.ToInt32(lengthBytes, 0);
        return reader.ReadBytes(length);
    }

    /// <summary>
    /// The public reader supplies a type name followed by p, q, g and y, in that order, while the
    /// private reader supplies only x. The version is always 0.
    /// </summary>
    internal DsaPrivateKey(BinaryReader publicReader, BinaryReader privateReader)
    {
        byte[] keyType = ReadBlob(publicReader);
        if (keyType.Length != 7)
        {
            if (TextEncodings.AsciiEncoding.GetString(keyType, 0, keyType.Length) != StringLookup.GetString(22374))
            {
                throw new CryptographicException(StringLookup.GetString(80117));
            }
        }
        byte[] p = ReadBlob(publicReader);
        byte[] q = ReadBlob(publicReader);
        byte[] g = ReadBlob(publicReader);
        byte[] y = ReadBlob(publicReader);
        byte[] x = ReadBlob(privateReader);
        this._version = new IntegerValue(0);
        this._p = new IntegerValue(p, false);
        this._q = new IntegerValue(q, false);
        this._g = new IntegerValue(g, false);
        this._y = new IntegerValue(y, false);
        this._x = new IntegerValue(x, false);
    }

    internal DsaPrivateKey(DSAParameters parameters)
    {
        this._version = new IntegerValue(0);
        this._p = new IntegerValue(parameters.P, false);
        this._q = new IntegerValue(parameters.Q, false);
        this._g = new IntegerValue(parameters.G, false);
        this._y = new IntegerValue(parameters.Y, false);
        this._x = new IntegerValue(parameters.X, false);
    }

    /// <summary>
    /// Only x goes into the octet string; the domain parameters and y are carried by
    /// GetAlgorithmIdentifier or not at all.
    /// </summary>
    public OctetStringValue GetPrivateKey()
    {
        return new OctetStringValue(this._x.EncodeToBytes());
    }

    public AlgorithmIdentifier GetAlgorithmIdentifier()
    {
        // Pairs the looked-up algorithm OID with the DER encoding of p, q and g; y and x are left
        // out.
        return new AlgorithmIdentifier(new ObjectIdentifier(StringLookup.GetString(11623)), DerWriter.Encode(new DsaParameterSet(this._p, this._q, this._g)));
    }

    /// <summary>
    /// Each field's content passes through GetCanonicalBytes into the matching member; the other
    /// DSAParameters members keep their defaults.
    /// </summary>
    public DSAParameters ToDsaParameters()
    {
        var parameters = new DSAParameters();
        parameters.P = IntegerValue.GetCanonicalBytes(this._p.Content);
        parameters.Q = IntegerValue.GetCanonicalBytes(this._q.Content);
        parameters.G = IntegerValue.GetCanonicalBytes(this._g.Content);
        parameters.Y = IntegerValue.GetCanonicalBytes(this._y.Content);
        parameters.X = IntegerValue.GetCanonicalBytes(this._x.Content);
        return parameters;
    }

    void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int index)
    {
        // Checks the incoming tag against a constructed SEQUENCE.
        Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
    }

    IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
    {
        // Positions 0 to 5 map to version, p, q, g, y and x; any element after these gets null.
        switch (index)
        {
            case 0:
                return this._version;
            case 1:
                return this._p;
            case 2:
                return this._q;
            case 3:
                return this._g;
            case 4:
                return this._y;
            case 5:
                // Reaching x, the last expected element, marks the key complete.
                this._complete = true;
                return this._x;
        }
        return null;
    }

    void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Close2()
    {
        // A sequence that ended before its sixth element throws here.
        if (!this._complete)
        {
            throw new CryptographicException(StringLookup.GetString(80028));
        }
    }

    public void Accept(DerWriter writer)
    {
        // Uses the same order as AddChild, so the written output decodes back into this class.
        var items = new IAsn1Node[6];
        items[0] = this._version;
        items[1] = this._p;
        items[2] = this._q;
        items[3] = this._g;
        items[4] = this._y;
        items[5] = this._x;
        writer.WriteSequenceItems(items);
    }
}
