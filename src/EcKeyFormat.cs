using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal class EcKeyFormat : IKeyParser
{
// Methods
public PrivateKeyInfo DecodePrivateKey(BinaryBuffer reader, string keyType)
{
// The curve name string is skipped; keyType selects the curve OID instead.
reader.ReadBlockString();
byte[] x = reader.ReadBlock();
byte[] y = reader.ReadBlock();
string item = AlgorithmNames.GetCurveOid(keyType);
// The first block read is stored in x and the second in y, and they are passed in the reverse
// order.
AlgorithmInfo d = new AlgorithmInfo(y, x, (ObjectIdentifier)item);
return (new PrivateKeyInfo(d, AsymmetricKeyAlgorithmId.ECDsa));
}

public KeyParts GetKeyParts(PrivateKeyInfo key)
{
byte[] b = key.GetPublicKeyInfo().GetKeyBytes();

// The private section is curve name, public point, then private scalar. The public blob is the
// same minus the scalar, with the key type in front.
BinaryBuffer privateData = new BinaryBuffer();
string curveOid = AlgorithmNames.GetCurveNameOf(key.KeyAlgorithm);
privateData.WriteString(curveOid);
privateData.WriteBlock(b);
byte[] encodedKey = key.GetPrivateKeyBytes();
AlgorithmInfo keyInfo = new AlgorithmInfo();
Asn1DecodingStream.Decode(keyInfo, encodedKey);
privateData.WriteEncodedBytes(keyInfo.PrivateKey.Content);

BinaryBuffer publicKey = new BinaryBuffer();
publicKey.WriteString(key.SshKeyType);
publicKey.WriteString(curveOid);
publicKey.WriteBlock(b);
return (new KeyParts(publicKey.ToArray(), privateData.ToArray()));
}
}
