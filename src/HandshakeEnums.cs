/// <summary>
/// Kind of outbound request: data, keep-alive or close.
/// </summary>
internal enum SendRequest
{
    Data = 0,
    KeepAlive = 1,
    Close = 2,
}

internal enum EntryState
{
    Pending = 0,
    Active = 1,
    Closed = 2,
}

/// <summary>
/// Handshake states; the first group is the client path and the WaitClient values the server path,
/// with shared terminal states after them.
/// </summary>
internal enum EntryKind
{
    Initial = 0,
    Start = 1,
    WaitServerHello = 2,
    WaitEncryptedExtensions = 3,
    WaitCertificateRequest = 4,
    WaitCertificate = 5,
    WaitCertificateVerify = 6,
    WaitFinished = 7,
    WaitClientHello = 8,
    Negotiated = 9,
    WaitFlight2 = 10,
    WaitEndOfEarlyData = 11,
    WaitClientCertificate = 12,
    WaitClientCertificateVerify = 13,
    WaitClientFinished = 14,
    Connected = 15,
    KeyUpdate = 16,
    Closing = 17,
    Closed = 18,
    Failed = 19,
}

/// <summary>
/// Three-state setting: Required is stronger than Enabled.
/// </summary>
internal enum ProtocolFlag : byte
{
    Disabled = 0,
    Enabled = 1,
    Required = 2,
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
    Off = 0,
    On = 1,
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
    Internal1 = 111,
    Internal2 = 112,
    Internal3 = 113,
}

internal enum CompressionMode : byte
{
    None = 0,
    Deflate = 1,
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

internal enum HandshakeStatus
{
    None = 0,
    InProgress = 1,
    Completed = 2,
    Failed = 3,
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
    Zeros = 1,
    Random = 2,
    Block = 3,
    Full = 4,
}
