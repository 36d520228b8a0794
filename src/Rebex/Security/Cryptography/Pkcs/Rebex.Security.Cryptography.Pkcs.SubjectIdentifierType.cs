/*
 * Lists subject identifier kinds with values 0, 1, 2 and 4, so 3 has no name.
 */
namespace Rebex.Security.Cryptography.Pkcs {
	public enum SubjectIdentifierType {
		Unknown,
		IssuerAndSerialNumber,
		SubjectKeyIdentifier = 2,
		PublicKey = 4
	}
}
