/*
 * Decodes a private key from a buffer with a password, and splits a private key into KeyParts.
 */
using Rebex.Security.Cryptography.Pkcs;

internal interface IKeyParser
{
	Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo DecodePrivateKey(BinaryBuffer buffer, string password);

	KeyParts GetKeyParts(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKey);
}
