/*
 * Represents the client's opening handshake message. It can be parsed from received bytes, in
 * either the 4-byte-header layout or an older layout with a 9-byte header, or built for sending
 * from a protocol, a suite set and settings. Either way the result lands in the same fields.
 * Extension bytes are held in the inherited body without their 2-byte length prefix, and a host
 * name is kept apart in serverName and written as its own extension ahead of body. Parsed hellos
 * are queried through MapCipherSuites, SelectNamedGroup and the renegotiation members, and Length
 * and WriteTo must describe the same layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

internal class ClientHello2 : BodiedHandshakeMessage
{
    private int version;
    private byte[] random;
    private byte[] sessionId;
    private byte[] cipherSuites;
    private byte[] compressionMethods;
    private byte[] serverName;
    /// <summary>
    /// Stays null until first asked for, unless the building constructor adds the renegotiation
    /// marker suite and sets it to true directly.
    /// </summary>
    private bool? renegotiationInfoSupported = null;

    public override int Length
    {
        get
        {
            // The 42 covers 4 header bytes, 2 version bytes, 32 random bytes and the 1-, 2- and
            // 1-byte length prefixes of session ID, suites and compression. The 2-byte extension
            // block length is added only when any extension exists, and the host name extension
            // costs 9 bytes beyond the name.
            return 42 + sessionId.Length + cipherSuites.Length + compressionMethods.Length + ((serverName == null && body == null) ? 0 : 2) + ((serverName == null) ? 0 : (serverName.Length + 9)) + ((body == null) ? 0 : body.Length);
        }
    }

    public int Version { get { return version; } }

    public byte[] Random { get { return random; } }

    public byte[] SessionId { get { return sessionId; } }

    /// <summary>
    /// Runs the marker-suite scan once and caches its answer in renegotiationInfoSupported.
    /// </summary>
    public bool RenegotiationInfoSupported { get { return (renegotiationInfoSupported ?? (renegotiationInfoSupported = HasRenegotiationScsv())).Value; } }

    public ErrorSubcode? SelectNamedGroup(TlsSettings settings, TlsProtocol protocol)
    {
        // The extension data starts with a 2-byte big-endian list length, followed by 2-byte group
        // codes.
        byte[] data = FindExtension(ExtensionType3.SupportedGroups);

        if (data != null)
        {
            int length = data.Length;
            int num = 2;
            // The loop body returns on every path, so it runs at most once; data shorter than 2
            // bytes gives null.
            while (length >= num)
            {
                // num2 is the end index of the list; e.g. data 00 04 followed by four bytes gives
                // 6, so codes at indexes 2 and 4 are read. An odd end, or one past the data,
                // rejects the whole extension.
                int num2 = 2 + ((data[0] << 8) + data[1]);
                if ((num2 & 1) != 0 || num2 > length)
                {
                    return null;
                }
                int num3 = 2;
                while (num3 < num2)
                {
                    ErrorSubcode instance = (ErrorSubcode)((data[num3] << 8) + data[num3 + 1]);
                    // Groups are tried in the client's order, and the first one the settings
                    // support for this protocol wins; if none fits the result is null.
                    if (settings.IsCurveSupported(instance, protocol))
                    {
                        return instance;
                    }
                    num3 += 2;
                }
                return null;
            }
        }
        return null;
    }

    public byte[] GetRenegotiationInfoOrEmpty()
    {
        byte[] array = FindExtension(ExtensionType3.RenegotiationInfo);
        if (array != null)
        {
            return array;
        }
        // Without the extension but with the marker suite, a one-byte zero array is returned, the
        // form of extension data whose inner value is empty; otherwise the result is null.
        if (RenegotiationInfoSupported)
        {
            return new byte[1];
        }
        return null;
    }

    private bool HasRenegotiationScsv()
    {
        int num = 0;
        // Suites are read as big-endian 2-byte codes, which relies on cipherSuites having even
        // length, as both parsers ensure.
        while (num < cipherSuites.Length)
        {
            int num2 = (cipherSuites[num] << 8) + cipherSuites[num + 1];
            TlsCipherSuiteId tlsCipherSuiteId = (TlsCipherSuiteId)num2;
            // The value 255 (0x00FF) is the marker suite a client lists to signal renegotiation
            // support instead of sending the extension.
            if ((int)tlsCipherSuiteId == 255)
            {
                return true;
            }
            num += 2;
        }
        return false;
    }

    public Dictionary<TlsCipherSuite, TlsCipherSuiteId> MapCipherSuites()
    {
        Dictionary<TlsCipherSuite, TlsCipherSuiteId> dictionary = new Dictionary<TlsCipherSuite, TlsCipherSuiteId>();
        int num = 0;
        while (num < cipherSuites.Length)
        {
            int num2 = (cipherSuites[num] << 8) + cipherSuites[num + 1];
            TlsCipherSuiteId tlsCipherSuiteId = (TlsCipherSuiteId)num2;
            TlsCipherSuite tlsCipherSuite = TlsCipher.GetSuite(tlsCipherSuiteId);
            // Codes that GetSuite maps to 0 are unknown and dropped; if two codes map to one
            // suite, the later code wins.
            if ((long)tlsCipherSuite != 0L)
            {
                dictionary[tlsCipherSuite] = tlsCipherSuiteId;
            }
            num += 2;
        }
        return dictionary;
    }

    public override void WriteTo(byte[] buffer, int offset)
    {
        base.WriteTo(buffer, offset);
        // After the base header, the version goes in bytes 4-5, then each variable field follows
        // its length prefix, in the order Length counts them.
        buffer[offset + 4] = (byte)((version >> 8) & 0xFF);
        buffer[offset + 5] = (byte)(version & 0xFF);
        offset += 6;
        random.CopyTo(buffer, offset);
        offset += random.Length;
        buffer[offset] = (byte)sessionId.Length;
        sessionId.CopyTo(buffer, offset + 1);
        offset += 1 + sessionId.Length;
        buffer[offset] = (byte)(cipherSuites.Length >> 8);
        buffer[offset + 1] = (byte)(cipherSuites.Length & 0xFF);
        cipherSuites.CopyTo(buffer, offset + 2);
        offset += 2 + cipherSuites.Length;
        buffer[offset] = (byte)compressionMethods.Length;
        compressionMethods.CopyTo(buffer, offset + 1);
        offset += 1 + compressionMethods.Length;
        if (serverName != null || body != null)
        {
            // The extension block length covers the server name extension and body, but not these
            // 2 length bytes.
            int num = ((serverName == null) ? 0 : (serverName.Length + 9)) + ((body == null) ? 0 : body.Length);
            buffer[offset] = (byte)(num >> 8);
            buffer[offset + 1] = (byte)(num & 0xFF);
            offset += 2;
        }
        if (serverName != null)
        {
            int num = serverName.Length;
            // The server name extension is type 0, extension length name+5, list length name+3,
            // name type 0, name length, then the name. E.g. an 11-byte name gives lengths 16, 14
            // and 11 and takes 20 bytes.
            buffer[offset] = 0;
            buffer[offset + 1] = 0;
            buffer[offset + 2] = (byte)((num + 5) >> 8);
            buffer[offset + 3] = (byte)((num + 5) & 0xFF);
            buffer[offset + 4] = (byte)((num + 3) >> 8);
            buffer[offset + 5] = (byte)((num + 3) & 0xFF);
            buffer[offset + 6] = 0;
            buffer[offset + 7] = (byte)(num >> 8);
            buffer[offset + 8] = (byte)(num & 0xFF);
            serverName.CopyTo(buffer, offset + 9);
            offset += 9 + serverName.Length;
        }
        if (body != null)
        {
            body.CopyTo(buffer, offset);
        }
    }

    private void ParseVersion2Hello(byte[] buffer, int offset, int length)
    {
        // The 9 header bytes are the message type, the version, and 2-byte lengths of cipher
        // specs, session ID and challenge.
        if (length < 9)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(1964)));
        }
        version = (buffer[offset + 1] << 8) + buffer[offset + 2];
        int cipherSpecLength = (buffer[offset + 3] << 8) + buffer[offset + 4];
        int sessionIdLength = (buffer[offset + 5] << 8) + buffer[offset + 6];
        int challengeLength = (buffer[offset + 7] << 8) + buffer[offset + 8];
        // Cipher specs are 3 bytes each, so their length must be a multiple of 3, and all three
        // fields must fit within length.
        if (cipherSpecLength % 3 != 0 || 9 + cipherSpecLength + sessionIdLength + challengeLength > length)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(1964)));
        }
        ArrayList arrayList = new ArrayList();
        int num3 = offset + 9;
        for (int j = 0; j < cipherSpecLength; j += 3)
        {
            // Only specs with a zero first byte are kept, as their last two bytes, which is the
            // 2-byte form read elsewhere; this keeps cipherSuites even.
            if (buffer[num3] == 0)
            {
                arrayList.Add(buffer[num3 + 1]);
                arrayList.Add(buffer[num3 + 2]);
            }
            num3 += 3;
        }
        cipherSuites = (byte[])arrayList.ToArray(typeof(byte));
        sessionId = new byte[sessionIdLength];
        Array.Copy(buffer, num3, sessionId, 0, sessionIdLength);
        num3 += sessionIdLength;
        random = new byte[32];
        // The challenge is right-aligned into the 32-byte random. A 16-byte challenge lands in
        // random[16..31] behind zero padding, and a 40-byte challenge keeps only its last 32
        // bytes.
        if (challengeLength > 0)
        {
            if (challengeLength <= 32)
            {
                Array.Copy(buffer, num3, random, 32 - challengeLength, challengeLength);
            }
            else
            {
                Array.Copy(buffer, num3 + challengeLength - 32, random, 0, 32);
            }
        }
        num3 += challengeLength;
        // This layout has no compression list or extensions, so compressionMethods is empty and
        // body stays null.
        compressionMethods = new byte[0];
    }

    public ClientHello2(byte[] buffer, int offset, int length)
         : base(TlsContentType2.ClientHello)
    {
        // In the 4-byte-header layout, offset+1 is the top byte of the 3-byte length. A value of 2
        // or more there is taken as the older layout, whose byte at offset+1 is the version's high
        // byte.
        if (buffer[offset + 1] >= 2)
        {
            ParseVersion2Hello(buffer, offset, length);
            return;
        }
        if (length < 37)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(1964)));
        }
        // The session ID length byte at offset 38 may be at most 32, and length must hold the 42
        // fixed bytes plus the session ID.
        if (buffer[38 + offset] < 0 || buffer[38 + offset] > 32 || length - buffer[38 + offset] - 42 < 0)
        {
            throw new TlsException(AlertCode.DecodeError, StringLookup.GetString(1952));
        }
        int num = offset + length;
        version = (buffer[offset + 4] << 8) + buffer[offset + 5];
        random = new byte[32];
        Array.Copy(buffer, offset + 6, random, 0, 32);
        offset += 38;
        int i2 = buffer[offset];
        sessionId = new byte[i2];
        offset++;
        if (i2 > 0)
        {
            Array.Copy(buffer, offset, sessionId, 0, i2);
            offset += i2;
        }
        i2 = (buffer[offset] << 8) + buffer[offset + 1];
        // The suite list must consist of 2-byte codes and leave room for at least the compression
        // length byte.
        if ((i2 & 1) != 0 || num < offset + 2 + i2 + 1)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(1964)));
        }
        cipherSuites = new byte[i2];
        offset += 2;
        if (i2 > 0)
        {
            Array.Copy(buffer, offset, cipherSuites, 0, i2);
            offset += i2;
        }
        i2 = buffer[offset];
        compressionMethods = new byte[i2];
        offset++;
        if (num < offset + i2)
        {
            throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(1964)));
        }
        if (i2 > 0)
        {
            Array.Copy(buffer, offset, compressionMethods, 0, i2);
            offset += i2;
        }
        // Extensions are optional and are parsed only if at least 2 bytes remain for their length;
        // body keeps just the extension bytes.
        if (num >= offset + 2)
        {
            i2 = (buffer[offset] << 8) + buffer[offset + 1];
            offset += 2;
            if (num < offset + i2)
            {
                throw new TlsException(AlertCode.DecodeError, StringUtilities.Format(StringLookup.GetString(1921), StringLookup.GetString(1964)));
            }
            body = new byte[i2];
            Array.Copy(buffer, offset, body, 0, i2);
            offset += i2;
        }
    }

    public ClientHello2(TlsProtocol protocol, TlsCipherSuite suites, bool includeScsv, TlsSettings settings, byte[] session, string hostName, byte[] extensions)
         : base(TlsContentType2.ClientHello)
    {
        version = (int)protocol;
        // The first 4 random bytes are the low 32 bits of UTC seconds since 1970, big-endian; the
        // other 28 come from FillRandom.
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
        ICollection<TlsCipherSuite> cipherSuiteList = settings.GetCipherSuites();
        // OrderSuites sets the order from the requested suites and the settings' list, and the
        // message keeps that order.
        ICollection<TlsCipherSuite> collection = TlsCipher.OrderSuites(suites, cipherSuiteList);
        MemoryStream memoryStream = new MemoryStream();
        foreach (TlsCipherSuite item in collection)
        {
            int num = (int)TlsCipher.GetSuiteId(item);
            memoryStream.WriteByte((byte)(num >> 8));
            memoryStream.WriteByte((byte)(num & 0xFF));
        }
        // The marker suite goes last and is added only from TLS10 on; sending it settles
        // RenegotiationInfoSupported as true.
        if (includeScsv && protocol >= TlsProtocol.TLS10)
        {
            int num2 = 255;
            memoryStream.WriteByte((byte)(num2 >> 8));
            memoryStream.WriteByte((byte)(num2 & 0xFF));
            renegotiationInfoSupported = true;
        }
        cipherSuites = memoryStream.ToArray();
        // One zero byte, meaning a single compression method with code 0.
        compressionMethods = new byte[1];
        // An SSL30 hello carries no extensions, so the host name and extensions are dropped there.
        if (protocol >= TlsProtocol.TLS10)
        {
            if (!string.IsNullOrEmpty(hostName))
            {
                serverName = TextEncodings.AsciiEncoding.GetBytes(hostName);
            }
            if (extensions != null && extensions.Length > 0)
            {
                body = extensions;
            }
        }
    }
}
