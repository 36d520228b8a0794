using System;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal class EdKeyFormat : IKeyParser
{
// Fields
public const int PublicKeySize = 0x20;
public const int PrivateKeySize = 0x40;

// Methods
public PrivateKeyInfo DecodePrivateKey(BinaryBuffer reader, string keyType)
{
byte[] array = reader.ReadBlock();
// The first block must be 32 bytes and is only checked, not kept. The second must be 64 bytes and
// becomes the private key.
if (array.Length != 0x20)
{
throw new ArgumentException();
}
byte[] array2 = reader.ReadBlock();
if (array2.Length != 0x40)
{
throw new ArgumentException();
}
AlgorithmIdentifier algorithm = new AlgorithmIdentifier((ObjectIdentifier)StringLookup.GetString(8308));
return (new PrivateKeyInfo(algorithm, array2, null, AsymmetricKeyAlgorithmId.EdDsa));
}

public KeyParts GetKeyParts(PrivateKeyInfo key)
{
byte[] publicPoint = key.GetPublicKeyInfo().GetKeyBytes();
// Written as public point then private bytes, the order DecodePrivateKey expects.
BinaryBuffer privateData = new BinaryBuffer();
privateData.WriteBlock(publicPoint);
privateData.WriteBlock(key.GetPrivateKeyBytes());
BinaryBuffer publicKey = new BinaryBuffer();
publicKey.WriteString(StringLookup.GetString(22495));
publicKey.WriteBlock(publicPoint);
return new KeyParts(publicKey.ToArray(), privateData.ToArray());
}
}
