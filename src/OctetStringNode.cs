/*
 * Represents an ASN.1 OCTET STRING whose content lives in a BufferedStream rather than a single
 * array. The stream is filled from a byte array, from an existing stream, or by a decoder calling
 * WriteTag and then WriteContent for each chunk. It can be read back as a whole array, chunk by
 * chunk, as a read stream, or as the DER encoding, and it can be serialized and restored.
 */
using System;
using System.IO;
using Rebex.Security.Cryptography.Asn1;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal class OctetStringNode : Asn1Node, IAsn1Node
{

    #region Construction and initialization
    public OctetStringNode() : this(new byte[0]) 
    {
    }
    public OctetStringNode(byte[] data) : base(Asn1Type.OctetString)
    {
        if (data == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(8531));
        }

        m_data = new BufferedStream();

        m_data.Write(data, 0, data.Length);
    }
    public OctetStringNode(BufferedStream data) : base(Asn1Type.OctetString)
    {
        m_data = data;
    }

    #endregion

    #region IAsn1Node Members

    public override void WriteTag(Asn1Type identifier, Boolean constructedEncoding, Int32 tagNo)
    {
        Asn1DecodingStream.ValidateTagType(Asn1Type.OctetString, identifier, constructedEncoding);

        // Each WriteTag discards earlier content, so decoding into a reused node starts empty.
        m_data = new BufferedStream();
        base.WriteTag(identifier, constructedEncoding, tagNo);
    }
    public override void WriteContent(Byte[] buffer, int offset, Int32 count)
    {
        m_data.Write(buffer, offset, count);
    }
    /// <summary>
    /// Content already lives in m_data, so there is nothing to finish.
    /// </summary>
    public override void Close2()
    {
    }

    public override Int32 Length
    {
        get
        {
            return (int) m_data.Length;
        }
    }
    public override void Accept(DerWriter writer)
    {
        writer.WriteEncodable(this.Tag, m_data);
    }

    #endregion

    #region Public members

    public byte[] GetBytes()
    {
        return m_data.ToArray();
    }
    public void WriteTo(Stream stream)
    {
        m_data.WriteValueToStream(stream);
    }
    #endregion

    #region Private code

    internal OctetStringNode Clone()
    {
        // The copy shares m_data rather than duplicating it, so later WriteContent calls on either
        // node land in the same stream.
        return new OctetStringNode(m_data);
    }
    internal void ForEachChunk(Action<byte[],int> action)
    {
        m_data.ForEachBlock(action);
    }

    internal IIndexedList<byte> GetByteSource()
    {
        return m_data;
    }

    internal Stream OpenStream()
    {
        return m_data.GetReadStream(0L, m_data.Length);
    }
    #endregion


    public void Serialize(Rebex.SafeSerializer s, string name)
    {
        m_data.Serialize(s, name);
    }
    public static OctetStringNode Deserialize(Rebex.SafeSerializer s, string name)
    {
        var pipe = BufferedStream.Deserialize(s, name);

        return new OctetStringNode(pipe);
    }
    #region Private stuff

    private BufferedStream m_data;
    #endregion
}
