/*
 * Collects and emits an ASN.1 BIT STRING. A decoder drives WriteTag, WriteContent and Close2 in
 * that order, buffering bytes in a MemoryStream that Close2 turns into Content, while the first
 * content octet becomes the unused-bits count. For constructed encodings, AddChild returns one
 * nested BitStringPayload that moves each segment's leading octet into UnusedBits and appends the
 * rest to this node's stream. Accept puts the count back as the first octet of a primitive
 * encoding, and ToUInt16Value reads the first two content bytes as a little-endian value with
 * padding bits masked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
#pragma warning disable CS1591, CS0105, CA1416, CA2101

internal class BitStringNode : IAsn1Node
{
    private byte[] m_data;
    private int m_unusedBits;
    private MemoryStream m_ms;
    private BitStringPayload m_inner;

    public BitStringNode()
    {
    }
    public BitStringNode(byte[] data, int unusedBits)
    {
        m_data = data;
        m_unusedBits = unusedBits;
    }
    public byte[] Content
    {
        get { return m_data; }
    }
    public int UnusedBits
    {
        get { return m_unusedBits; }
        set { m_unusedBits = value; }
    }
    public virtual void WriteTag(Asn1Type identifier, Boolean constructedEncoding, Int32 tag)
    {
        // Every WriteTag starts a fresh stream, so WriteContent and Close2 must come after it;
        // called first, either one finds m_ms null.
        m_ms = new MemoryStream();
        if (constructedEncoding)
        {
            m_inner = new BitStringPayload(this);
        }
    }
    public virtual IAsn1Node AddChild(Asn1Type identifier, Boolean constructedEncoding, Int32 tag)
    {
        return m_inner;
    }
    public virtual void WriteContent(Byte[] buffer, int offset, int count)
    {
        if (count > 0)
        {
            // An empty stream marks the first chunk, so its leading octet is taken as the
            // unused-bits count and not stored. Example: bytes 03 A8 give UnusedBits 3 and content
            // A8.
            if (m_ms.Length == 0)
            {
                m_unusedBits = buffer[offset++];
                count--;
            }
        }
        m_ms.Write(buffer, offset, count);
    }
    public virtual void Close2()
    {
        m_data = m_ms.ToArray();
        m_ms.Close();
        m_ms = null;
    }
    public int EncodedLength
    {
        get
        {
            // Counts content plus the unused-bits octet, then adds one tag byte and the length
            // field: one byte below 128, otherwise a prefix byte plus 1 to 4 length bytes.
            // Example: 200 content bytes give 201, and 201 + 3 = 204.
            int dataLength = this.Content.Length + 1;
            if (dataLength < 128)
                return dataLength + 2;
            if (dataLength < 256)
                return dataLength + 3;
            if (dataLength < 65536)
                return dataLength + 4;
            if (dataLength < 16777216)
                return dataLength + 5;
            return dataLength + 6;
        }
    }
    protected virtual void Encode(DerWriter writer, byte unusedBits)
    {
    }
    void IAsn1Node.Accept(DerWriter writer)
    {
        // Rebuilds the wire form by putting the unused-bits count, cast to a byte, in front of the
        // content.
        byte[] buffer = new byte[this.Content.Length + 1];
        buffer[0] = (byte)m_unusedBits;
        Content.CopyTo(buffer, 1);
        writer.WritePrimitive(Asn1Type.BitString, buffer);
    }
    public byte[] ToBytes()
    {
        return DerWriter.Encode(this);
    }
    public UInt16 ToUInt16Value()
    {
        int length = Content.Length;
        if (length == 0)
            return 0;
        // The mask clears the low padding bits. Example: UnusedBits 3 gives (0xff << 3) & 0xff =
        // 0xF8.
        int mask = 0xff;
        if (m_unusedBits > 0)
        {
            mask = (mask << m_unusedBits) & 0xff;
        }
        if (Content.Length == 1)
            return (UInt16)(Content[0] & mask);
        // With two bytes, Content[1] is the high byte and is the only one masked. With three or
        // more, no mask is applied and bytes past index 1 are ignored.
        if (Content.Length == 2)
            return (UInt16)(((Content[1] & mask) << 8) + Content[0]);
        return (UInt16)((Content[1] << 8) + Content[0]);
    }

    #region Composite bit string support
    /// <summary>
    /// Receives a primitive segment of a constructed BIT STRING and hands its bits and unused-bits
    /// count on to the parent.
    /// </summary>
    private class BitStringPayload : IAsn1Node
    {
        private readonly BitStringNode m_parent;
        private MemoryStream m_ms;

        public BitStringPayload(BitStringNode parent)
        {
            m_parent = parent;
        }
        public void WriteTag(Asn1Type identifier, Boolean constructedEncoding, Int32 tag)
        {
            // Throws if an earlier segment already left a nonzero unused-bits count, so only the
            // last segment can carry padding.
            if (m_parent.UnusedBits != 0)
            {
                throw new CryptographicException(StringLookup.GetString(90496));
            }
            m_ms = new MemoryStream();
        }

        public IAsn1Node AddChild(Asn1Type identifier, Boolean constructedEncoding, Int32 tag)
        {
            // Segments cannot nest further, so any child tag raises an exception.
            throw new CryptographicException(StringLookup.GetString(90438));
        }
        public void WriteContent(Byte[] buffer, int offset, Int32 count)
        {
            m_ms.Write(buffer, offset, count);
        }
        public void Close2()
        {
            long length = m_ms.Length;
            // Each segment needs at least its unused-bits octet, so an empty one is rejected.
            if (length == 0)
            {
                throw new CryptographicException(StringLookup.GetString(90496));
            }
            // GetBuffer returns the underlying array without copying, which may be longer than the
            // data, so the copy is bounded by length and not by the array size.
            byte[] buffer = m_ms.GetBuffer();
            // The leading octet is taken as the unused-bits count, and only the bytes after it are
            // appended to the parent's content.
            m_parent.UnusedBits = buffer[0];

            m_parent.m_ms.Write(buffer, 1, (int)length - 1);
            m_ms.Close();
        }

        /// <summary>
        /// Segments are merged into the parent, so they have nothing of their own to encode.
        /// </summary>
        void IAsn1Node.Accept(DerWriter writer)
        {
        }
    }
    #endregion
}
