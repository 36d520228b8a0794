/*
 * Parses a key-exchange reply into three byte blocks, read in order: host key, signature and
 * signature blob. The public constructor expects type 31, while the protected one lets derived
 * classes check another packet type.
 */
using System.Text;
using Rebex.Net;
using Rebex.Net.Protocols.Ssh.Packets;

internal class KeyExchangeReplyMessage : SerializableBase
{
    private const byte ReplyMessageType = 31;
    private const int RawDssSignatureLength = 40;

    private byte[] hostKey;
    private byte[] signature;
    private byte[] signatureBlob;

    public byte[] GetSignature()
    {
        return signature;
    }

    public byte[] GetSignatureBlob()
    {
        // Only a 40-byte blob can need rewrapping; a blob of any other length is returned as
        // received.
        if (signatureBlob.Length != RawDssSignatureLength)
            return signatureBlob;

        DataReader reader = new DataReader(hostKey, 0, hostKey.Length, TextEncodings.AsciiEncoding);
        string algorithmName = reader.ReadString();
        // The host key's leading name is compared with the same lookup entry that the
        // key-exchange-init table maps to DSS. For that name, the result is the algorithm name
        // followed by the blob; for any other name the blob is returned unchanged.
        if (!(algorithmName == StringLookup.GetString(22374)))
            return signatureBlob;

        EncodedMemoryStream stream = new EncodedMemoryStream(TextEncodings.AsciiEncoding);
        WriteString(stream, algorithmName);
        WriteBytes(stream, signatureBlob, false);
        return stream.ToArray();
    }

    public byte[] GetHostKey()
    {
        return hostKey;
    }

    protected KeyExchangeReplyMessage(byte[] data, int offset, int length, SshPacketType packetType, Encoding encoding)
    {
        DataReader reader = new DataReader(data, offset, length, encoding);
        byte type = reader.ReadByte();
        if (type != (byte)packetType)
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { type }));

        hostKey = reader.ReadSmallBytes();
        signature = reader.ReadSmallBytes();
        signatureBlob = reader.ReadSmallBytes();
    }

    public KeyExchangeReplyMessage(byte[] data, int offset, int length, Encoding encoding)
        : this(data, offset, length, (SshPacketType)ReplyMessageType, encoding)
    {
    }
}
