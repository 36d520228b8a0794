/*
 * Builds and parses a handshake message carrying a signature, optionally preceded by a
 * signature-and-hash algorithm pair. The pair is present only for TLS12 and later: the sending
 * constructor stores hashAlgorithm and keyAlgorithm only then, and the parsing constructor reads
 * them only then. Length and WriteTo therefore add the 2 pair bytes exactly when both fields have
 * values. ResolveHashAlgorithms turns the stored hash, or its absence, into the hash to compute
 * for a given key type.
 */
using System;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal class CertificateVerify2 : HandshakeMessage3
{
    private SignatureHashAlgorithm? hashAlgorithm;
    private KeyAlgorithm? keyAlgorithm;
    private byte[] signature;
    private SignatureParameters signatureParameters;

    public override int Length
    {
        get
        {
            // Counts 4 header bytes plus the 2-byte signature length; a 128-byte signature gives
            // 134, or 136 with the algorithm pair.
            int num = signature.Length + 6;
            if (hashAlgorithm.HasValue)
            {
                if (keyAlgorithm.HasValue)
                {
                    num += 2;
                }
            }
            return num;
        }
    }

    public byte[] Signature { get { return signature; } }

    public override void WriteTo(byte[] buffer, int offset)
    {
        base.WriteTo(buffer, offset);
        offset += 4;
        if (hashAlgorithm.HasValue && keyAlgorithm.HasValue)
        {
            // WriteSignatureAndHash advances offset by ref past the pair, so the signature length
            // prefix lands after it.
            HandshakeMessage3.WriteSignatureAndHash(hashAlgorithm.Value, keyAlgorithm.Value, buffer, ref offset);
        }
        buffer[offset] = (byte)((signature.Length >> 8) & 0xFF);
        buffer[offset + 1] = (byte)(signature.Length & 0xFF);
        signature.CopyTo(buffer, offset + 2);
    }

    public void ResolveHashAlgorithms(KeyAlgorithm key, out HashingAlgorithmId hashId, out SignatureHashAlgorithm signatureHash)
    {
        switch (key)
        {
            case KeyAlgorithm.DSA:
                // DSA allows only SHA1. An unset hash, which is the case before TLS12, counts as
                // SHA1, and any other stored hash throws.
                if ((hashAlgorithm ?? SignatureHashAlgorithm.SHA1) != SignatureHashAlgorithm.SHA1)
                {
                    throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));
                }
                hashId = HashingAlgorithmId.SHA1;
                signatureHash = SignatureHashAlgorithm.SHA1;
                return;
            default:
                // Without a stored hash the combined MD5SHA1 digest is used; e.g. an RSA key with
                // no pair resolves to MD5SHA1, then to its hash id.
                signatureHash = hashAlgorithm ?? SignatureHashAlgorithm.MD5SHA1;
                break;
        }
        hashId = AlgorithmNames.ToHashAlgorithmId(signatureHash);
    }

    public CertificateVerify2(SignatureHashAlgorithm hash, KeyAlgorithm key, byte[] signatureData, TlsProtocol protocol)
         : base(TlsContentType2.CertificateVerify)
    {
        // From TLS12 on, the pair is sent, so hash 0 and MD4 are refused and both values are kept.
        if (protocol >= TlsProtocol.TLS12)
        {
            if (hash == 0 || hash == SignatureHashAlgorithm.MD4)
            {
                throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));
            }
            hashAlgorithm = hash;
            keyAlgorithm = key;
        }
        else if ((hash != SignatureHashAlgorithm.MD5SHA1 || key == KeyAlgorithm.DSA) && (hash != SignatureHashAlgorithm.SHA1 || key != KeyAlgorithm.DSA))
        {
            throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));
        }
        signature = signatureData;
    }

    public CertificateVerify2(byte[] buffer, int offset, int length, TlsProtocol protocol)
         : base(TlsContentType2.CertificateVerify)
    {
        // Reading starts after the 4-byte header; for TLS12 and later, ReadSignatureAndHash moves
        // num past the pair and also fills signatureParameters.
        int num = offset + 4;
        if (protocol >= TlsProtocol.TLS12)
        {
            if (offset + length < num + 2)
            {
                throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(347)));
            }
            HandshakeMessage3.ReadSignatureAndHash(buffer, ref num, out hashAlgorithm, out keyAlgorithm, out signatureParameters);
        }
        if (offset + length < num + 2)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(347)));
        }
        // The signature length is a big-endian 2-byte value, checked against the message end
        // before the copy.
        int num2 = buffer[num] * 256 + buffer[num + 1];
        num += 2;
        if (offset + length < num + num2)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(347)));
        }
        signature = new byte[num2];
        Array.Copy(buffer, num, signature, 0, num2);
    }
}
