/*
 * Decompress returns a BinaryBuffer; Compress takes an IHandler and a buffer and returns nothing.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

internal interface IKeyAgreement
{
	BinaryBuffer Decompress(BinaryBuffer buffer);

	void Compress(IHandler handler, BinaryBuffer buffer);
}
