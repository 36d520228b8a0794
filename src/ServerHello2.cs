/*
 * Represents the server's reply to a client hello. It can be parsed from received bytes, or chosen
 * and built from settings and a parsed ClientHello2. Building first picks the protocol version. It
 * then walks the server's ordered suites for the first one that the client offered and that the
 * server's keys, Diffie-Hellman parameters, named groups and certificate can serve, and finally
 * fills random, session ID and extensions. Both paths end by resolving cipherSuiteId and version
 * into a TlsCipher, and building also records the chosen named group in selectedGroup.
 */
using System;
using System.Collections.Generic;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal class ServerHello2 : BodiedHandshakeMessage
{
    private int version;
    private byte[] random;
    private byte[] sessionId;
    private int cipherSuiteId;
    private byte compressionMethod;
    private TlsCipher cipher;
    private ErrorSubcode? selectedGroup = null;

    public override int Length
    {
        get
        {
            // The 42 covers 4 header bytes, 2 version bytes, 32 random bytes, the session ID
            // length byte, the 2-byte suite and the compression byte; extensions add their length
            // plus a 2-byte prefix.
            return 42 + sessionId.Length + ((body != null) ? (body.Length + 2) : 0);
        }
    }

    public int Version { get { return version; } }

    public byte[] Random { get { return random; } }

    public byte[] SessionId { get { return sessionId; } }

    public TlsCipher Cipher { get { return cipher; } }

    public ErrorSubcode? SelectedGroup { get { return selectedGroup; } }

    public byte[] GetRenegotiationInfo()
    {
        return FindExtension(ExtensionType3.RenegotiationInfo);
    }

    public override void WriteTo(byte[] buffer, int offset)
    {
        base.WriteTo(buffer, offset);
        // Uses the same layout the parser reads: version at 4-5, random, session ID with 1-byte
        // length, suite, compression, then optional extensions with a 2-byte length.
        buffer[offset + 4] = (byte)((version >> 8) & 0xFF);
        buffer[offset + 5] = (byte)(version & 0xFF);
        offset += 6;
        random.CopyTo(buffer, offset);
        offset += random.Length;
        buffer[offset] = (byte)sessionId.Length;
        sessionId.CopyTo(buffer, offset + 1);
        offset += 1 + sessionId.Length;
        buffer[offset] = (byte)(cipherSuiteId >> 8);
        buffer[offset + 1] = (byte)(cipherSuiteId & 0xFF);
        buffer[offset + 2] = compressionMethod;
        offset += 3;
        if (body != null)
        {
            int num = body.Length;
            buffer[offset] = (byte)(num >> 8);
            buffer[offset + 1] = (byte)(num & 0xFF);
            offset += 2;
            body.CopyTo(buffer, offset);
        }
    }

    public ServerHello2(byte[] buffer, int offset, int length)
         : base(TlsContentType2.ServerHello)
    {
        if (length < 37)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(64)));
        }
        // The session ID may be at most 32 bytes, and length must cover the 42 fixed bytes plus
        // it, so the suite and compression reads below stay inside the message.
        if (buffer[38 + offset] < 0 || buffer[38 + offset] > 32 || length - buffer[38 + offset] - 42 < 0)
        {
            throw new TlsException(AlertCode.DecodeError, StringLookup.GetString(1952));
        }
        int num = offset + length;
        version = (buffer[offset + 4] << 8) + buffer[offset + 5];
        random = new byte[32];
        Array.Copy(buffer, offset + 6, random, 0, 32);
        int num2 = buffer[offset + 38];
        sessionId = new byte[num2];
        if (num2 > 0)
        {
            Array.Copy(buffer, offset + 39, sessionId, 0, num2);
        }
        cipherSuiteId = (buffer[offset + num2 + 39] << 8) + buffer[offset + num2 + 40];
        compressionMethod = buffer[offset + num2 + 41];
        offset += num2 + 42;
        // Extensions are optional and are read only if 2 bytes remain for their length.
        if (num >= offset + 2)
        {
            num2 = (buffer[offset] << 8) + buffer[offset + 1];
            offset += 2;
            if (num < offset + num2)
            {
                throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(64)));
            }
            body = new byte[num2];
            Array.Copy(buffer, offset, body, 0, num2);
            offset += num2;
        }
        cipher = TlsCipher.GetCipher((TlsCipherSuiteId)cipherSuiteId, version);
        // At version 770 or higher an exportable suite is refused; e.g. at 769 the same suite is
        // accepted.
        if (version >= 770 && cipher.Exportable)
        {
            throw new TlsException(AlertCode.InsufficientSecurity, StringLookup.GetString(116));
        }
    }

    public ServerHello2(TlsSettings settings, ClientHello2 clientHello, byte[] session, byte[] extensions)
         : base(TlsContentType2.ServerHello)
    {
        // Client versions under 768 (0x0300) are refused.
        if (clientHello.Version < 768)
        {
            throw new TlsException(AlertCode.HandshakeFailure, StringLookup.GetString(26));
        }
        TlsVersion tlsVersion = settings.GetEffectiveVersion();
        if (tlsVersion == 0)
        {
            throw new TlsException(AlertCode.ProtocolVersion, StringLookup.GetString(37));
        }
        TlsProtocol tlsProtocol;
        // Picks the highest protocol the settings enable that the client's version reaches. E.g.
        // client 771 with only TLS11 and TLS10 enabled gives TLS11, and a client at exactly 768
        // needs SSL30 enabled.
        if (clientHello.Version > 770 && (tlsVersion & TlsVersion.TLS12) != 0)
        {
            tlsProtocol = TlsProtocol.TLS12;
        }
        else if (clientHello.Version > 769 && (tlsVersion & TlsVersion.TLS11) != 0)
        {
            tlsProtocol = TlsProtocol.TLS11;
        }
        else if (clientHello.Version > 768 && (tlsVersion & TlsVersion.TLS10) != 0)
        {
            tlsProtocol = TlsProtocol.TLS10;
        }
        else if (clientHello.Version == 768 && (tlsVersion & TlsVersion.SSL30) != 0)
        {
            tlsProtocol = TlsProtocol.SSL30;
        }
        else
        {
            throw new TlsException(AlertCode.ProtocolVersion, StringLookup.GetString(37));
        }
        version = (int)tlsProtocol;
        // The leaf of settings.ClientCertificateChain serves as the certificate here; without one,
        // only suites that skip the certificate check below can be chosen.
        Certificate certificate = ((settings.ClientCertificateChain != null) ? settings.ClientCertificateChain.LeafCertificate : null);
        TlsCipherSuite impl = settings.GetAvailableCipherSuites();
        if (tlsProtocol >= TlsProtocol.TLS11)
        {
            // From TLS11 on, a fixed mask narrows the available suites.
            impl &= (TlsCipherSuite)(-5764607523035486652L);
        }
        ICollection<TlsCipherSuite> cipherSuites = settings.GetCipherSuites();
        ICollection<TlsCipherSuite> value = TlsCipher.OrderSuites(impl, cipherSuites);
        Dictionary<TlsCipherSuite, TlsCipherSuiteId> dictionary = clientHello.MapCipherSuites();
        TlsCipherSuiteId value2;
        // Suites are tried in the server's order, and the first acceptable one the client also
        // offered is taken; cipherSuiteId stays 0 if none is.
        foreach (TlsCipherSuite item in value)
        {
            if (!dictionary.TryGetValue(item, out value2))
            {
                continue;
            }
            long num = (long)item;
            // This mask and the next skip suites when the certificate key exceeds 512 or 1024 bits
            // and RsaKeyParameters lacks a complete key with a modulus of at most 64 or 128 bytes.
            if ((num & 2073L) != 0L && certificate != null && certificate.GetKeySize() > 512 && (settings.RsaKeyParameters.Modulus == null || settings.RsaKeyParameters.Exponent == null || settings.RsaKeyParameters.D == null || settings.RsaKeyParameters.Modulus.Length > 64))
            {
                continue;
            }
            if ((num & 196992L) != 0L && certificate != null && certificate.GetKeySize() > 1024 && (settings.RsaKeyParameters.Modulus == null || settings.RsaKeyParameters.Exponent == null || settings.RsaKeyParameters.D == null || settings.RsaKeyParameters.Modulus.Length > 128))
            {
                continue;
            }
            // Suites in this mask need both Diffie-Hellman group values set.
            if ((num & 8926398345262397440L) != 0L && (settings.DiffieHellmanGroup.G == null || settings.DiffieHellmanGroup.P == null))
            {
                continue;
            }
            // Suites in this mask need a named group the client offered; selectedGroup keeps the
            // latest lookup's result even if the suite is skipped later.
            if ((num & 296960497402511360L) != 0L)
            {
                selectedGroup = clientHello.SelectNamedGroup(settings, tlsProtocol);
                if (!selectedGroup.HasValue)
                {
                    continue;
                }
            }
            // Suites outside this mask need a certificate whose key algorithm fits the suite.
            // Inside the switch, break leaves only the switch and reaches the loop's final break,
            // while continue moves to the next suite.
            if ((num & 8349673709144899584L) == 0L)
            {
                if (certificate == null)
                {
                    continue;
                }
                switch (certificate.KeyAlgorithm)
                {
                    case KeyAlgorithm.RSA:
                        if ((num & 584408090732398591L) != 0L)
                        {
                            cipherSuiteId = (int)value2;
                            break;
                        }
                        continue;
                    case KeyAlgorithm.ECDsa:
                        if ((num & 289079130408878080L) == 0L)
                        {
                            continue;
                        }
                        cipherSuiteId = (int)value2;
                        break;
                    case KeyAlgorithm.DSA:
                        if ((num & 211106568599552L) == 0L)
                        {
                            continue;
                        }
                        cipherSuiteId = (int)value2;
                        break;
                    default:
                        continue;
                }
            }
            else
            {
                cipherSuiteId = (int)value2;
            }
            break;
        }
        // No match leaves cipherSuiteId at 0, its default value.
        if (cipherSuiteId <= 0)
        {
            throw new TlsException(AlertCode.HandshakeFailure, StringLookup.GetString(140));
        }
        // Uses the same random layout as the client: 4 bytes of UTC seconds, then 28 random bytes.
        TimeSpan timeSpan = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1);
        long totalSeconds = (long)timeSpan.TotalSeconds;
        random = new byte[32];
        random[0] = (byte)((totalSeconds >> 24) & 0xFFu);
        random[1] = (byte)((totalSeconds >> 16) & 0xFFu);
        random[2] = (byte)((totalSeconds >> 8) & 0xFFu);
        random[3] = (byte)(totalSeconds & 0xFFu);
        ByteUtils.FillRandom(random, 4, 28);
        if (session == null)
        {
            sessionId = new byte[0];
        }
        else
        {
            sessionId = session;
        }
        compressionMethod = 0;
        cipher = TlsCipher.GetCipher((TlsCipherSuiteId)cipherSuiteId, version);
        // Extensions are sent only from TLS10 on, and an empty array counts as none.
        if (tlsProtocol >= TlsProtocol.TLS10 && extensions != null && extensions.Length > 0)
        {
            body = extensions;
        }
    }
}
