/// <summary>
/// Kind of read request: Await waits for the read to finish, the others return once it is queued.
/// Peek waits as well, so it shares Await's value.
/// </summary>
internal enum SendRequest
{
    Await = 0,
    NoWait = 1,
    KeyUpdate = 2,
    Peek = Await,
}

internal enum EntryState
{
    None = 0,
    Client = 1,
    Server = 2,
}

/// <summary>
/// Client handshake states as used by the transition table and the processor registry; the
/// numbers follow the steps' own kinds. Failed and HandshakeFailed name Aborted, HandshakeCompleted
/// names Established.
/// </summary>
internal enum EntryKind
{
    None = 0,
    Start = 1,
    ClientHello = 2,
    ServerHello = 3,
    Finished = 4,
    Certificate = 5,
    CertificateRequest = 6,
    CertificateVerify = 7,
    Established = 8,
    Aborted = 9,
    ResumptionCompleted = 10,
    ResumptionFailed = 11,
    Failed = Aborted,
    HandshakeCompleted = Established,
    HandshakeFailed = Aborted,
}

/// <summary>
/// Certificate types as carried on the wire (RFC 7250): X.509 is 0 and a raw public key 2.
/// </summary>
internal enum ProtocolFlag : byte
{
    X509 = 0,
    Enabled = 1,
    RawPublicKey = 2,
}

/// <summary>
/// Key-exchange group codes as carried on the wire, stored as 16-bit values.
/// </summary>
internal enum ExtensionType2 : ushort
{
    None = 0,
    Secp256r1 = 23,
    Secp384r1 = 24,
    Secp521r1 = 25,
    X25519 = 29,
    X448 = 30,
    Ffdhe2048 = 256,
    Ffdhe3072 = 257,
    Ffdhe4096 = 258,
    Ffdhe6144 = 259,
    Ffdhe8192 = 260,
}

internal enum ByteFlag : byte
{
    PskKeyExchange = 0,
    PskDheKeyExchange = 1,
}

/// <summary>
/// Signature algorithm codes; the high byte is the hash and the low byte the signature kind, e.g.
/// 1025 is 0x0401.
/// </summary>
internal enum CipherSuite : ushort
{
    None = 0,
    RsaPkcs1Sha256 = 1025,
    RsaPkcs1Sha384 = 1281,
    RsaPkcs1Sha512 = 1537,
    EcdsaSecp256r1Sha256 = 1027,
    EcdsaSecp384r1Sha384 = 1283,
    EcdsaSecp521r1Sha512 = 1539,
    RsaPssRsaeSha256 = 2052,
    RsaPssRsaeSha384 = 2053,
    RsaPssRsaeSha512 = 2054,
    Ed25519 = 2055,
    Ed448 = 2056,
    RsaPssPssSha256 = 2057,
    RsaPssPssSha384 = 2058,
    RsaPssPssSha512 = 2059,
    RsaPkcs1Sha1 = 513,
    EcdsaSha1 = 515,
}

/// <summary>
/// Handshake message type bytes; the Internal values are not sent on the wire by these types.
/// </summary>
internal enum RecordType : byte
{
    None = 0,
    ClientHello = 1,
    ServerHello = 2,
    NewSessionTicket = 4,
    EndOfEarlyData = 5,
    EncryptedExtensions = 8,
    Certificate = 11,
    CertificateRequest = 13,
    CertificateVerify = 15,
    Finished = 20,
    KeyUpdate = 24,
    MessageHash = 254,
    MoreData = 111,
    KeyExchangeState = 112,
    Internal3 = 113,
}

internal enum CompressionMode : byte
{
    None = 0,
    Requested = 1,
}

internal enum CompressionLevel : byte
{
    None = 0,
    Enabled = 1,
}

/// <summary>
/// Protocol version codes: 0x0301 to 0x0304, so 772 is 0x0304.
/// </summary>
internal enum NamedGroup : ushort
{
    None = 0,
    Tls10 = 769,
    Tls11 = 770,
    Tls12 = 771,
    Tls13 = 772,
}

/// <summary>
/// Record content type bytes, 20 to 23.
/// </summary>
internal enum AlertLevel : byte
{
    None = 0,
    ChangeCipherSpec = 20,
    Alert = 21,
    Handshake = 22,
    ApplicationData = 23,
}

/// <summary>
/// Record decode status: a partial header, a partial body (the header is kept), or a whole record.
/// </summary>
internal enum HandshakeStatus
{
    None = 0,
    PartialHeader = 1,
    PartialBody = 2,
    Completed = 3,
}

/// <summary>
/// Cipher suite codes such as 0x1301; the name does not match the values.
/// </summary>
internal enum SignatureScheme : ushort
{
    None = 0,
    Aes128GcmSha256 = 4865,
    Aes256GcmSha384 = 4866,
    ChaCha20Poly1305Sha256 = 4867,
    Aes128CcmSha256 = 4868,
    Aes128Ccm8Sha256 = 4869,
}

internal enum PaddingMode2
{
    None = 0,
    DecodeError = 1,
    IllegalParameter = 2,
    InternalError = 3,
    Downgrade = 4,
}
