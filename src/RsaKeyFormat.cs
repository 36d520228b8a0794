using System.Security.Cryptography;

using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Reads and writes the RSA private section in the order modulus, exponent, D, InverseQ, P, Q.
/// </summary>
internal class RsaKeyFormat : IKeyParser
{
// Methods
public PrivateKeyInfo DecodePrivateKey(BinaryBuffer reader, string keyType)
{
// The read order must match GetKeyParts, or the values land in the wrong parameters.
RSAParameters rSAParameters = new RSAParameters
{
Modulus = reader.ReadEncodedBytes(),
Exponent = reader.ReadEncodedBytes(),
D = reader.ReadEncodedBytes(),
InverseQ = reader.ReadEncodedBytes(),
P = reader.ReadEncodedBytes(),
Q = reader.ReadEncodedBytes()
};
return (new PrivateKeyInfo(rSAParameters));
}

public KeyParts GetKeyParts(PrivateKeyInfo key)
{
RSAParameters rSAParameters = key.GetRsaParameters();

BinaryBuffer privateData = new BinaryBuffer();
privateData.WriteEncodedBytes(rSAParameters.Modulus);
privateData.WriteEncodedBytes(rSAParameters.Exponent);
privateData.WriteEncodedBytes(rSAParameters.D);
privateData.WriteEncodedBytes(rSAParameters.InverseQ);
privateData.WriteEncodedBytes(rSAParameters.P);
privateData.WriteEncodedBytes(rSAParameters.Q);
BinaryBuffer publicKey = new BinaryBuffer();
// The public blob puts the exponent before the modulus, the reverse of the private section.
publicKey.WriteString(StringLookup.GetString(22367));
publicKey.WriteEncodedBytes(rSAParameters.Exponent);
publicKey.WriteEncodedBytes(rSAParameters.Modulus);
return new KeyParts(publicKey.ToArray(), privateData.ToArray());
}
}
