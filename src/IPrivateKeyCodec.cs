/*
 * Converts between PrivateKeyInfo and its byte encoding, in both directions.
 */
using Rebex.Security.Cryptography.Pkcs;

internal interface IPrivateKeyCodec
{
	Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo DecodePrivateKey(byte[] data);

	byte[] EncodePrivateKey(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKey);
}
