using System;
using Rebex.Net.Protocols.Ssh.Packets;

/// <summary>
/// SSH_MSG_KEXINIT packet.
/// </summary>
/// <remarks>
/// <para>
/// byte         SSH_MSG_KEXINIT(20)
/// byte[16]     cookie (random bytes)
/// string       kex_algorithms
/// string       server_host_key_algorithms
/// string       encryption_algorithms_client_to_server
/// string       encryption_algorithms_server_to_client
/// string       mac_algorithms_client_to_server
/// string       mac_algorithms_server_to_client
/// string       compression_algorithms_client_to_server
/// string       compression_algorithms_server_to_client
/// string       languages_client_to_server
/// string       languages_server_to_client
/// boolean      first_kex_packet_follows
/// uint32       0 (reserved for future extension)
/// </para>
/// </remarks>
internal class KexInitPacket : ChannelPacket {
    /// <summary> Random cookie. </summary>
    private readonly byte[] cookie;

    /// <summary> Supported kex algorithms. </summary>
    private readonly string[] kexAlgorithms;

    /// <summary> Supported public key algorithms. </summary>
    private readonly string[] hostKeyAlgorithms;

    /// <summary> Supported client-to-server cipher algorithms. </summary>
    private readonly string[] encryptionClientToServer;

    /// <summary> Supported server-to-client cipher algorithms. </summary>
    private readonly string[] encryptionServerToClient;

    /// <summary> Supported client-to-server mac algorithms. </summary>
    private readonly string[] macClientToServer;

    /// <summary> Supported server-to-client mac algorithms. </summary>
    private readonly string[] macServerToClient;

    /// <summary> Supported client-to-server compression algorithms. </summary>
    private readonly string[] compressionClientToServer;

    /// <summary> Supported server-to-client compression algorithms. </summary>
    private readonly string[] compressionServerToClient;

    /// <summary> Supported client-to-server languages. </summary>
    private readonly string[] languagesClientToServer;
    
    /// <summary> Supported server-to-client languages. </summary>
    private readonly string[] languagesServerToClient;

    /// <summary> <b>true</b> if a guessed kex packet follows. </summary>
    private readonly bool firstKexPacketFollows;

    /// <summary> Serializes a packet to buffer. </summary>
    /// <param name="buffer">Buffer to write.</param>
    protected override void WritePayload(BinaryBuffer buffer) {
        // The cookie is written raw, with no length prefix, because the parser always reads
        // exactly 16 bytes.
        buffer.WriteBytes(this.cookie, 0, this.cookie.Length);
        buffer.WriteStringArray(this.kexAlgorithms);
        buffer.WriteStringArray(this.hostKeyAlgorithms);
        buffer.WriteStringArray(this.encryptionClientToServer);
        buffer.WriteStringArray(this.encryptionServerToClient);
        buffer.WriteStringArray(this.macClientToServer);
        buffer.WriteStringArray(this.macServerToClient);
        buffer.WriteStringArray(this.compressionClientToServer);
        buffer.WriteStringArray(this.compressionServerToClient);
        buffer.WriteStringArray(this.languagesClientToServer);
        buffer.WriteStringArray(this.languagesServerToClient);
        buffer.WriteBool(this.firstKexPacketFollows);
        // The reserved uint32 is always written as 0. The parser reads this field and discards it.
        buffer.WriteInt32BigEndian(0);
    }

    /// <summary> Initializes a new instance of the object from the packet buffer. </summary>
    /// <param name="buffer">Packet buffer positioned at the beginning of packet.</param>
    public KexInitPacket(BinaryBuffer buffer) : base(SshPacketType.SSH_MSG_KEXINIT) {
        
        // The fields are read in the same fixed order as the class remarks list them. Skipping or
        // reordering a read would shift every field after it.
        try {
            // cookie
            this.cookie = buffer.ReadBytes(16);
            // algorithms
            this.kexAlgorithms = buffer.ReadStringArray();               // kex_algorithm
            this.hostKeyAlgorithms = buffer.ReadStringArray();           // server_host_key_algorithms
            this.encryptionClientToServer = buffer.ReadStringArray();    // encryption_algorithms_client_to_server
            this.encryptionServerToClient = buffer.ReadStringArray();    // encryption_algorithms_server_to_client
            this.macClientToServer = buffer.ReadStringArray();           // mac_algorithms_client_to_server
            this.macServerToClient = buffer.ReadStringArray();           // mac_algorithms_server_to_client
            this.compressionClientToServer = buffer.ReadStringArray();   // compression_algorithms_client_to_server
            this.compressionServerToClient = buffer.ReadStringArray();   // compression_algorithms_server_to_client
            // languages
            this.languagesClientToServer = buffer.ReadStringArray();     // languages_client_to_server
            this.languagesServerToClient = buffer.ReadStringArray();     // languages_server_to_client
            // first packet optimization
            this.firstKexPacketFollows = buffer.ReadBool();
            // extensions
            buffer.ReadUInt32BigEndian();  // reserved
        } catch (Exception e) {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), e);
        }
    }

    /// <summary> Initializes a new instance of the object. </summary>
    /// <param name="kexMethods">List of supported kex algorithms.</param>
    /// <param name="publicKeyMethods">List of supported public key algorithms.</param>
    /// <param name="cipherMethods">List of supported client-to-server and server-to-client cipher algorithms.</param>
    /// <param name="macMethods">List of supported client-to-server and server-to-client mac algorithms.</param>
    /// <param name="compressionMethods">List of supported client-to-server and server-to-client compression algorithms.</param>
    public KexInitPacket(string[] kexMethods, string[] publicKeyMethods, string[] cipherMethods, string[] macMethods, string[] compressionMethods) : base(SshPacketType.SSH_MSG_KEXINIT) {
        
        // Each packet built here gets a fresh random 16-byte cookie.
        this.cookie = FeatureFlags2.GetRandomBytes(16);
        this.kexAlgorithms = kexMethods;
        this.hostKeyAlgorithms = publicKeyMethods;
        this.encryptionClientToServer = cipherMethods;
        // One list is shared by both directions, so the two fields point to the same array.
        this.encryptionServerToClient = cipherMethods;
        this.macClientToServer = macMethods;
        this.macServerToClient = macMethods;
        this.compressionClientToServer = compressionMethods;
        this.compressionServerToClient = compressionMethods;
        // Both language lists are the same empty array, which is written as an empty name-list.
        this.languagesClientToServer = new string[0];
        this.languagesServerToClient = this.languagesClientToServer;
    }

    /// <summary> Read-only accessor to the first_kex_packet_follows flag. </summary>
    public bool FirstKexPacketFollows {
        get {
            return this.firstKexPacketFollows;
        }
    }

    /// <summary> Read-only KEX Algorithm accessor </summary>
    public string KeyExchangeAlgorithm {
        get {
            // An empty list returns null here instead of letting the index below throw.
            if (this.kexAlgorithms.Length == 0) {
                return null;
            }

            return this.kexAlgorithms[0];
        }
    }

    /// <summary> Read-only public key Algorithm accessor </summary>
    public string ServerHostKeyAlgorithm {
        get {
            if (this.hostKeyAlgorithms.Length == 0) {
                return null;
            }

            return this.hostKeyAlgorithms[0];
        }
    }

    /// <summary> Gets first algorithm from the first list that is also present in the second list. </summary>
    /// <param name="algorithms1">List of supported algorithms in client. </param>
    /// <param name="algorithms2">List of supported algorithms in server. </param>
    /// <returns>First supported algorithm or <i>null</i> if there is no supported algorithm.</returns>
    private static string FindFirstSupported(string[] algorithms1, string[] algorithms2) {
        // The order of the first list decides the result; the second list is only checked for
        // membership. For example, [a,b] against [b,a] gives a.
        foreach (string algorithm in algorithms1) {
            if (Array.IndexOf(algorithms2, algorithm) >= 0) {
                return algorithm;
            }
        }

        // A null result means the two lists have nothing in common, and the caller must handle
        // that case.
        return null;
    }

    /// <returns> First kex algorithm supported by both client and server.</returns>
    public string NegotiateKeyExchange(KexInitPacket packet) {
        // The peer's packet is passed first, so its preference order is the one that wins.
        return KexInitPacket.FindFirstSupported(packet.kexAlgorithms, this.kexAlgorithms);
    }

    /// <returns> First public key algorithm supported by both client and server.</returns>
    public string NegotiateServerHostKey(KexInitPacket packet) {
        return KexInitPacket.FindFirstSupported(packet.hostKeyAlgorithms, this.hostKeyAlgorithms);
    }

    /// <returns> First client-to-server cipher algorithm supported by both client and server.</returns>
    public string NegotiateEncryptionClientToServer(KexInitPacket packet) {
        return KexInitPacket.FindFirstSupported(packet.encryptionClientToServer, this.encryptionClientToServer);
    }

    /// <returns> First server-to-client cipher algorithm supported by both client and server.</returns>
    public string NegotiateEncryptionServerToClient(KexInitPacket packet) {
        return KexInitPacket.FindFirstSupported(packet.encryptionServerToClient, this.encryptionServerToClient);
    }

    /// <returns> First client-to-server mac algorithm supported by both client and server.</returns>
    public string NegotiateMacClientToServer(KexInitPacket packet) {
        return KexInitPacket.FindFirstSupported(packet.macClientToServer, this.macClientToServer);
    }

    /// <returns> First server-to-client mac algorithm supported by both client and server.</returns>
    public string NegotiateMacServerToClient(KexInitPacket packet) {
        return KexInitPacket.FindFirstSupported(packet.macServerToClient, this.macServerToClient);
    }

    /// <returns>First client-to-server compression algorithm supported by both client and server.</returns>
    public string NegotiateCompressionClientToServer(KexInitPacket packet) {
        // The argument order is the same as in the other Negotiate methods: the passed packet's
        // list sets the preference.
        return KexInitPacket.FindFirstSupported(packet.compressionClientToServer, this.compressionClientToServer);
    }

    /// <returns>First server-to-client compression algorithm supported by both client and server.</returns>
    public string NegotiateCompressionServerToClient(KexInitPacket packet) {
        return KexInitPacket.FindFirstSupported(packet.compressionServerToClient, this.compressionServerToClient);
    }
}
