/*
 * Converts between PublicKeyInfo and its byte encoding, in both directions.
 */
using Rebex.Security.Cryptography.Pkcs;

internal interface IPublicKeyCodec
{
	Rebex.Security.Cryptography.Pkcs.PublicKeyInfo DecodePublicKey(byte[] data);

	byte[] EncodePublicKey(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKey);
}
