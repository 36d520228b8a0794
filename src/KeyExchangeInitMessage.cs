/*
 * Builds, parses and negotiates with the algorithm-offer message exchanged at the start of key
 * exchange (type 20). The local instance is built from settings, and the peer's is parsed from a
 * buffer. Each Negotiate method treats the peer's lists as preferences and the local lists as what
 * is supported, then maps the chosen name through a static table to an enum value or to the object
 * that carries out that part of the protocol. WriteTo emits fields in the same order the parsing
 * constructor reads them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rebex.Net;
using Rebex.Security.Cryptography;

internal class KeyExchangeInitMessage : SerializableBase
{
    /// <summary>
    /// Maps each accepted host-key name to its key family; four names share RSA and three share
    /// Certificate. A common name missing here makes NegotiateKeyExchange throw.
    /// </summary>
    private static readonly Dictionary<string, SshHostKeyAlgorithm> HostKeyAlgorithmNames = new Dictionary<string, SshHostKeyAlgorithm>
    {
        { StringLookup.GetString(22367), SshHostKeyAlgorithm.RSA },
        { StringLookup.GetString(22359), SshHostKeyAlgorithm.RSA },
        { StringLookup.GetString(22346), SshHostKeyAlgorithm.RSA },
        { StringLookup.GetString(22397), SshHostKeyAlgorithm.RSA },
        { StringLookup.GetString(22374), SshHostKeyAlgorithm.DSS },
        { StringLookup.GetString(22302), SshHostKeyAlgorithm.Certificate },
        { StringLookup.GetString(22286), SshHostKeyAlgorithm.Certificate },
        { StringLookup.GetString(22334), SshHostKeyAlgorithm.Certificate },
        { StringLookup.GetString(22495), SshHostKeyAlgorithm.ED25519 },
        { StringLookup.GetString(22483), SshHostKeyAlgorithm.ECDsaNistP256 },
        { StringLookup.GetString(22527), SshHostKeyAlgorithm.ECDsaNistP384 },
        { StringLookup.GetString(22507), SshHostKeyAlgorithm.ECDsaNistP521 },
    };

    /// <summary>
    /// Turns a key-exchange name into the case number used by the switch in NegotiateKeyExchange.
    /// These indexes must stay in step with those cases, and an unlisted name negotiates to None.
    /// </summary>
    private static readonly Dictionary<string, int> KeyExchangeAlgorithmIndexes = new Dictionary<string, int>
    {
        { StringLookup.GetString(22423), 0 },
        { StringLookup.GetString(22460), 1 },
        { StringLookup.GetString(22432), 2 },
        { StringLookup.GetString(20546), 3 },
        { StringLookup.GetString(20580), 4 },
        { StringLookup.GetString(20486), 5 },
        { StringLookup.GetString(20520), 6 },
        { StringLookup.GetString(20682), 7 },
        { StringLookup.GetString(20711), 8 },
        { StringLookup.GetString(20610), 9 },
        { StringLookup.GetString(20655), 10 },
        { StringLookup.GetString(20828), 11 },
        { StringLookup.GetString(20809), 12 },
        { StringLookup.GetString(20855), 13 },
    };

    /// <summary>
    /// Uses the same scheme for MAC names, whose indexes 0 to 7 select a case in
    /// CreateMacDescriptor.
    /// </summary>
    private static readonly Dictionary<string, int> MacAlgorithmIndexes = new Dictionary<string, int>
    {
        { StringLookup.GetString(20938), 0 },
        { StringLookup.GetString(20929), 1 },
        { StringLookup.GetString(20981), 2 },
        { StringLookup.GetString(20971), 3 },
        { StringLookup.GetString(20894), 4 },
        { StringLookup.GetString(20880), 5 },
        { StringLookup.GetString(20866), 6 },
        { StringLookup.GetString(20900), 7 },
    };

    /// <summary>
    /// Holds sixteen random bytes on outgoing messages or the peer's bytes on parsed ones, and is
    /// read back as a fixed 16-byte field.
    /// </summary>
    private byte[] cookie;
    private string[] languagesClientToServer;
    private string[] languagesServerToClient;
    /// <summary>
    /// Only ever set from a parsed message; locally built instances keep false.
    /// </summary>
    private bool firstKexPacketFollows;

    internal string[] KeyExchangeAlgorithms { get; private set; }

    internal string[] ServerHostKeyAlgorithms { get; private set; }

    internal string[] EncryptionClientToServer { get; private set; }

    internal string[] EncryptionServerToClient { get; private set; }

    internal string[] MacClientToServer { get; private set; }

    internal string[] MacServerToClient { get; private set; }

    internal string[] CompressionClientToServer { get; private set; }

    internal string[] CompressionServerToClient { get; private set; }

    public bool FirstKexPacketFollows
    {
        get
        {
            return firstKexPacketFollows;
        }
    }

    /// <summary>
    /// True only when both sides list at least one key-exchange and one host-key algorithm and the
    /// first entries match exactly. For example, peer {x, y} against local {x, z} for both kinds
    /// gives true, while peer {y, x} gives false even though x is shared.
    /// </summary>
    public bool HasCompatibleAlgorithms(KeyExchangeInitMessage other)
    {
        if (KeyExchangeAlgorithms.Length == 0 || other.KeyExchangeAlgorithms.Length == 0)
            return false;

        if (ServerHostKeyAlgorithms.Length == 0 || other.ServerHostKeyAlgorithms.Length == 0)
            return false;

        if (KeyExchangeAlgorithms[0] != other.KeyExchangeAlgorithms[0])
            return false;

        if (ServerHostKeyAlgorithms[0] != other.ServerHostKeyAlgorithms[0])
            return false;

        return true;
    }

    /// <summary>
    /// Walks preferred in order and scans supported for each entry, so the first preferred name
    /// that supported also lists wins, whatever its position there. With preferred {a, b} and
    /// supported {b, a} the result is a. Returns null when nothing matches or either list is empty.
    /// </summary>
    private static string SelectAlgorithm(string[] preferred, string[] supported)
    {
        for (int i = 0; i < preferred.Length; i++)
        {
            for (int j = 0; j < supported.Length; j++)
            {
                if (preferred[i] == supported[j])
                    return supported[j];
            }
        }
        return null;
    }

    public KeyExchange NegotiateKeyExchange(KeyExchangeInitMessage other, out SshKeyExchangeAlgorithm keyExchangeAlgorithm, out string keyExchangeName, out SshHostKeyAlgorithm hostKeyAlgorithm, out string hostKeyName)
    {
        // The peer's lists are passed as preferred, so its ordering decides. The host key is
        // resolved first, so hostKeyAlgorithm and hostKeyName are set even when null is returned
        // later.
        keyExchangeName = SelectAlgorithm(other.KeyExchangeAlgorithms, KeyExchangeAlgorithms);
        hostKeyName = SelectAlgorithm(other.ServerHostKeyAlgorithms, ServerHostKeyAlgorithms);

        // No common host-key name yields None rather than an error, but a common name absent from
        // HostKeyAlgorithmNames throws NotSupportedException.
        if (hostKeyName == null)
        {
            hostKeyAlgorithm = SshHostKeyAlgorithm.None;
        }
        else if (!HostKeyAlgorithmNames.TryGetValue(hostKeyName, out hostKeyAlgorithm))
        {
            throw new NotSupportedException();
        }

        // group selects the object built at the end: 0 for cases 7 and 8, -1 for the curve cases 9
        // to 13, and a positive group number for cases 0 to 6.
        int group = 0;
        int curveSize = 0;
        string curveName = null;
        HashingAlgorithmId hashAlgorithm;

        // A missing name and an unrecognised name both give None with a null result.
        if (keyExchangeName == null)
        {
            keyExchangeAlgorithm = SshKeyExchangeAlgorithm.None;
            return null;
        }

        int index;
        if (!KeyExchangeAlgorithmIndexes.TryGetValue(keyExchangeName, out index))
        {
            keyExchangeAlgorithm = SshKeyExchangeAlgorithm.None;
            return null;
        }

        switch (index)
        {
            case 0:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1;
                hashAlgorithm = HashingAlgorithmId.SHA1;
                group = 2;
                break;
            case 1:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1;
                hashAlgorithm = HashingAlgorithmId.SHA1;
                group = 14;
                break;
            case 2:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanOakleyGroupSHA256;
                hashAlgorithm = HashingAlgorithmId.SHA256;
                group = 14;
                break;
            // Cases 3 to 6 all report DiffieHellmanOakleyGroupSHA512 with SHA512 and differ only
            // in group number, 15 to 18.
            case 3:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanOakleyGroupSHA512;
                hashAlgorithm = HashingAlgorithmId.SHA512;
                group = 15;
                break;
            case 4:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanOakleyGroupSHA512;
                hashAlgorithm = HashingAlgorithmId.SHA512;
                group = 16;
                break;
            case 5:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanOakleyGroupSHA512;
                hashAlgorithm = HashingAlgorithmId.SHA512;
                group = 17;
                break;
            case 6:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanOakleyGroupSHA512;
                hashAlgorithm = HashingAlgorithmId.SHA512;
                group = 18;
                break;
            // Cases 7 and 8 leave group at 0, which later selects DiffieHellmanKeyExchange2.
            case 7:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1;
                hashAlgorithm = HashingAlgorithmId.SHA1;
                break;
            case 8:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA256;
                hashAlgorithm = HashingAlgorithmId.SHA256;
                break;
            case 9:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.ECDiffieHellmanNistP256;
                hashAlgorithm = HashingAlgorithmId.SHA256;
                curveName = StringLookup.GetString(20762);
                curveSize = 256;
                group = -1;
                break;
            case 10:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.ECDiffieHellmanNistP384;
                hashAlgorithm = HashingAlgorithmId.SHA384;
                curveName = StringLookup.GetString(20742);
                curveSize = 384;
                group = -1;
                break;
            case 11:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.ECDiffieHellmanNistP521;
                hashAlgorithm = HashingAlgorithmId.SHA512;
                curveName = StringLookup.GetString(20793);
                curveSize = 521;
                group = -1;
                break;
            // Two distinct names share the same Curve25519 settings.
            case 12:
            case 13:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.Curve25519;
                hashAlgorithm = HashingAlgorithmId.SHA256;
                curveName = StringLookup.GetString(20780);
                curveSize = 256;
                group = -1;
                break;
            default:
                keyExchangeAlgorithm = SshKeyExchangeAlgorithm.None;
                return null;
        }

        // Without a common host key nothing is built, although keyExchangeAlgorithm has already
        // been set.
        if (hostKeyName == null)
            return null;

        // For example, case 1 leaves group 14 and builds DiffieHellmanGroupExchangeKeyExchange
        // with 14, case 8 builds DiffieHellmanKeyExchange2, and case 10 builds
        // EllipticCurveKeyExchange with curve size 384.
        switch (group)
        {
            case 0:
                return new DiffieHellmanKeyExchange2(hostKeyName, hashAlgorithm);
            case -1:
                return new EllipticCurveKeyExchange(hostKeyName, curveName, hashAlgorithm, curveSize);
            default:
                return new DiffieHellmanGroupExchangeKeyExchange(group, hostKeyName, hashAlgorithm);
        }
    }

    /// <summary>
    /// The descriptor is built even from a null name, and null is returned whenever its
    /// AlgorithmName is null. The true argument marks client-to-server; the server-to-client twin
    /// passes false.
    /// </summary>
    public CipherDescriptor NegotiateEncryptionClientToServer(KeyExchangeInitMessage other)
    {
        string name = SelectAlgorithm(other.EncryptionClientToServer, EncryptionClientToServer);
        CipherDescriptor cipher = new CipherDescriptor(name, true);
        if (cipher.AlgorithmName == null)
            return null;

        return cipher;
    }

    public CipherDescriptor NegotiateEncryptionServerToClient(KeyExchangeInitMessage other)
    {
        string name = SelectAlgorithm(other.EncryptionServerToClient, EncryptionServerToClient);
        CipherDescriptor cipher = new CipherDescriptor(name, false);
        if (cipher.AlgorithmName == null)
            return null;

        return cipher;
    }

    /// <summary>
    /// MAC negotiation uses the same peer-preferred selection, then converts the name through the
    /// MAC table.
    /// </summary>
    public MacDescriptor NegotiateMacClientToServer(KeyExchangeInitMessage other)
    {
        string name = SelectAlgorithm(other.MacClientToServer, MacClientToServer);
        return CreateMacDescriptor(name);
    }

    public MacDescriptor NegotiateMacServerToClient(KeyExchangeInitMessage other)
    {
        string name = SelectAlgorithm(other.MacServerToClient, MacServerToClient);
        return CreateMacDescriptor(name);
    }

    public string NegotiateCompressionClientToServer(KeyExchangeInitMessage other)
    {
        string name = SelectAlgorithm(other.CompressionClientToServer, CompressionClientToServer);
        return FilterCompression(name);
    }

    public string NegotiateCompressionServerToClient(KeyExchangeInitMessage other)
    {
        string name = SelectAlgorithm(other.CompressionServerToClient, CompressionServerToClient);
        return FilterCompression(name);
    }

    /// <summary>
    /// Only two specific names pass; any other agreed name becomes null, as no match does.
    /// </summary>
    private static string FilterCompression(string name)
    {
        if (name == null)
            return null;

        if (name == StringLookup.GetString(20768) || name == StringLookup.GetString(20955))
            return name;

        return null;
    }

    /// <summary>
    /// Missing or unknown names give null. The cases pair MD5, SHA1, SHA256 and SHA512 with 16, 20,
    /// 32 and 64. The fifth argument drops to 12 only for cases 1 and 3, and the last flag is true
    /// only for cases 6 and 7.
    /// </summary>
    private static MacDescriptor CreateMacDescriptor(string name)
    {
        if (name == null)
            return null;

        int index;
        if (!MacAlgorithmIndexes.TryGetValue(name, out index))
            return null;

        switch (index)
        {
            case 0:
                return new MacDescriptor(name, HashingAlgorithmId.MD5, SshMacAlgorithm.MD5, 16, 16, false);
            case 1:
                return new MacDescriptor(name, HashingAlgorithmId.MD5, SshMacAlgorithm.MD5, 16, 12, false);
            case 2:
                return new MacDescriptor(name, HashingAlgorithmId.SHA1, SshMacAlgorithm.SHA1, 20, 20, false);
            case 3:
                return new MacDescriptor(name, HashingAlgorithmId.SHA1, SshMacAlgorithm.SHA1, 20, 12, false);
            case 4:
                return new MacDescriptor(name, HashingAlgorithmId.SHA256, SshMacAlgorithm.SHA256, 32, 32, false);
            case 5:
                return new MacDescriptor(name, HashingAlgorithmId.SHA512, SshMacAlgorithm.SHA512, 64, 64, false);
            case 6:
                return new MacDescriptor(name, HashingAlgorithmId.SHA256, SshMacAlgorithm.SHA256, 32, 32, true);
            case 7:
                return new MacDescriptor(name, HashingAlgorithmId.SHA512, SshMacAlgorithm.SHA512, 64, 64, true);
            default:
                return null;
        }
    }

    /// <summary>
    /// Field order must match the parsing constructor: type, cookie, ten name lists, the follows
    /// flag and a reserved zero.
    /// </summary>
    public override void WriteTo(EncodedMemoryStream stream)
    {
        WriteByte2(stream, 20);
        WriteBytes(stream, cookie, true);
        WriteStrings(stream, KeyExchangeAlgorithms);
        WriteStrings(stream, ServerHostKeyAlgorithms);
        WriteStrings(stream, EncryptionClientToServer);
        WriteStrings(stream, EncryptionServerToClient);
        WriteStrings(stream, MacClientToServer);
        WriteStrings(stream, MacServerToClient);
        WriteStrings(stream, CompressionClientToServer);
        WriteStrings(stream, CompressionServerToClient);
        WriteStrings(stream, languagesClientToServer);
        WriteStrings(stream, languagesServerToClient);
        WriteBool(stream, firstKexPacketFollows);
        // The reserved field is always written as zero, and the parser reads and discards it.
        WriteUInt32(stream, 0u);
    }

    /// <summary>
    /// Each direction pair shares one array, so both directions offer identical lists. cipherFilter
    /// is passed to both the encryption and the MAC builders.
    /// </summary>
    public KeyExchangeInitMessage(SshSettings settings, string cipherFilter)
    {
        cookie = new byte[16];
        ByteUtils.FillRandom(cookie, 0, cookie.Length);

        ServerHostKeyAlgorithms = settings.BuildHostKeyNames(true, SshHostKeyAlgorithm.Any, SshHostKeyAlgorithm.Any);
        KeyExchangeAlgorithms = settings.GetServerKeyExchangeNames();
        EncryptionClientToServer = EncryptionServerToClient = settings.BuildEncryptionNames(cipherFilter);
        MacClientToServer = MacServerToClient = settings.BuildMacNames(cipherFilter, true, false);
        CompressionClientToServer = CompressionServerToClient = settings.GetCompressionNames();
        languagesClientToServer = languagesServerToClient = new string[0];
    }

    /// <summary>
    /// Reads the fields in the same order WriteTo writes them, and rejects a wrong type byte as a
    /// protocol error.
    /// </summary>
    public KeyExchangeInitMessage(byte[] data, int offset, int length, Encoding encoding)
    {
        DataReader reader = new DataReader(data, offset, length, encoding);
        byte type = reader.ReadByte();
        if (type != 20)
            throw new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(22150), new object[] { type }));

        cookie = reader.ReadBytes(16);
        KeyExchangeAlgorithms = reader.ReadStringArray();
        ServerHostKeyAlgorithms = reader.ReadStringArray();
        EncryptionClientToServer = reader.ReadStringArray();
        EncryptionServerToClient = reader.ReadStringArray();
        MacClientToServer = reader.ReadStringArray();
        MacServerToClient = reader.ReadStringArray();
        CompressionClientToServer = reader.ReadStringArray();
        CompressionServerToClient = reader.ReadStringArray();
        languagesClientToServer = reader.ReadStringArray();
        languagesServerToClient = reader.ReadStringArray();
        firstKexPacketFollows = reader.ReadBool();
        // The reserved value is read only to consume it.
        reader.ReadUInt32();
    }
}
