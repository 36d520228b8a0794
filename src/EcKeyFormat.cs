using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal class EcKeyFormat : IKeyParser
{
// Methods
public PrivateKeyInfo DecodePrivateKey(BinaryBuffer reader, string keyType)
{
reader.ReadBlockString();
byte[] x = reader.ReadBlock();
byte[] y = reader.ReadBlock();
string item = AlgorithmNames.GetHashOid(keyType);
AlgorithmInfo d = new AlgorithmInfo(y, x, (ObjectIdentifier)item);
return (new PrivateKeyInfo(d, AsymmetricKeyAlgorithmId.ECDsa));
}

public KeyParts __n3deeac1ec3399c3703e6b7cf(PrivateKeyInfo key)
{
byte[] b = key.wzz().xbz();

BinaryBuffer privateData = new BinaryBuffer();
string curveOid = AlgorithmNames.GetHashNameOf(key.KeyAlgorithm);
privateData.WriteString(curveOid);
privateData.WriteBlock(b);
byte[] encodedKey = key.wzv();
AlgorithmInfo keyInfo = new AlgorithmInfo();
Asn1DecodingStream.Decode(keyInfo, encodedKey);
privateData.WriteEncodedBytes(keyInfo.afkc.aewk);

BinaryBuffer publicKey = new BinaryBuffer();
publicKey.WriteString(key.afki);
publicKey.WriteString(curveOid);
publicKey.WriteBlock(b);
return (new KeyParts(publicKey.ToArray(), privateData.ToArray()));
}
}
