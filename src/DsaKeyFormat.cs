using System.Security.Cryptography;

using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Reads and writes the DSA private section and public blob in the field order P, Q, G, Y, X.
/// </summary>
internal class DsaKeyFormat : IKeyParser
{
// Methods
public PrivateKeyInfo DecodePrivateKey(BinaryBuffer reader, string keyType)
{
// The read order must match the write order in GetKeyParts, or the fields land in the wrong
// parameters.
DSAParameters dsaParameters = new DSAParameters
{
P = reader.ReadBlock(),
Q = reader.ReadBlock(),
G = reader.ReadBlock(),
Y = reader.ReadBlock(),
X = reader.ReadBlock()
};
return (new PrivateKeyInfo(dsaParameters));
}

public KeyParts GetKeyParts(PrivateKeyInfo key)
{
DSAParameters availableDSAParameters = key.GetDsaParameters();
BinaryBuffer privateData = new BinaryBuffer();
privateData.WriteEncodedBytes(availableDSAParameters.P);
privateData.WriteEncodedBytes(availableDSAParameters.Q);
privateData.WriteEncodedBytes(availableDSAParameters.G);
privateData.WriteEncodedBytes(availableDSAParameters.Y);
privateData.WriteEncodedBytes(availableDSAParameters.X);
// The public blob carries the key type name and leaves out the private value X.
BinaryBuffer publicKey = new BinaryBuffer();
publicKey.WriteString(StringLookup.GetString(22374));
publicKey.WriteEncodedBytes(availableDSAParameters.P);
publicKey.WriteEncodedBytes(availableDSAParameters.Q);
publicKey.WriteEncodedBytes(availableDSAParameters.G);
publicKey.WriteEncodedBytes(availableDSAParameters.Y);
return new KeyParts(publicKey.ToArray(), privateData.ToArray());
}
}
