/*
 * Builds and parses a handshake message that carries a certificate chain. On the wire the chain is
 * a 3-byte total length followed by entries, each a 3-byte length and the raw certificate bytes.
 * One constructor reads those entries from a received buffer into a CertificateChain. The other
 * takes a chain to send and sums its encoded size into chainLength, which Length and WriteTo then
 * use. Both keep chainLength equal to the byte count of all entries, length prefixes included.
 */
using System;
using Rebex.Net;
using Rebex.Security.Certificates;

internal class CertificateMessage2 : HandshakeMessage3
{
    private CertificateChain chain;
    private int chainLength;

    public override int Length
    {
        get
        {
            // Adds 4 header bytes and the 3-byte list length; e.g. certificates of 1000 and 800
            // bytes give chainLength 3+1000+3+800 = 1806 and Length 1813.
            return chainLength + 7;
        }
    }

    public override void WriteTo(byte[] buffer, int offset)
    {
        base.WriteTo(buffer, offset);
        // Skips the 4-byte handshake header written by the base call; all lengths that follow are
        // big-endian 24-bit values.
        offset += 4;
        buffer[offset] = (byte)((chainLength >> 16) & 0xFF);
        buffer[offset + 1] = (byte)((chainLength >> 8) & 0xFF);
        buffer[offset + 2] = (byte)(chainLength & 0xFF);
        offset += 3;
        for (int i = 0; i < chain.Count; i++)
        {
            byte[] array = chain[i].GetRawCertData();
            buffer[offset] = (byte)((array.Length >> 16) & 0xFF);
            buffer[offset + 1] = (byte)((array.Length >> 8) & 0xFF);
            buffer[offset + 2] = (byte)(array.Length & 0xFF);
            offset += 3;
            array.CopyTo(buffer, offset);
            offset += array.Length;
        }
    }

    public KeyAlgorithm LeafKeyAlgorithm
    {
        get
        {
            // An empty chain has no leaf, so Unsupported is returned instead; a received list of
            // length zero produces such a chain.
            if (chain.Count == 0)
            {
                return KeyAlgorithm.Unsupported;
            }
            return chain.LeafCertificate.KeyAlgorithm;
        }
    }

    public CertificateChain Certificates { get { return chain; } }

    public CertificateMessage2(byte[] buffer, int offset, int length)
         : base(TlsContentType2.Certificate)
    {
        // The buffer starts with the 4-byte header and length counts it, so at least 7 bytes are
        // needed to read the list length.
        int num = offset + 4;
        if (offset + length < num + 3)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(167)));
        }
        int num2 = buffer[num] * 65536 + buffer[num + 1] * 256 + buffer[num + 2];
        chainLength = num2;
        num += 3;
        int num3 = num + num2;
        chain = new CertificateChain();
        // Each entry is checked against the message end twice: before its 3-byte length is read
        // and before its data is copied.
        while (num < num3)
        {
            if (offset + length < num + 3)
            {
                throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(167)));
            }
            num2 = buffer[num] * 65536 + buffer[num + 1] * 256 + buffer[num + 2];
            if (offset + length < num + 3 + num2)
            {
                throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(167)));
            }
            byte[] array = new byte[num2];
            Array.Copy(buffer, num + 3, array, 0, num2);
            Certificate certificate = new Certificate(array);
            chain.Add(certificate);
            num += 3 + num2;
        }
    }

    public CertificateMessage2(CertificateChain certificates)
         : base(TlsContentType2.Certificate)
    {
        chain = certificates;
        chainLength = 0;
        for (int i = 0; i < chain.Count; i++)
        {
            chainLength += 3 + chain[i].GetRawCertData().Length;
        }
    }
}
