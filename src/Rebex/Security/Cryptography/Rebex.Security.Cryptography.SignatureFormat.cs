/*
 * Lists signature encodings: Raw is 1 and Pkcs follows implicitly as 2, so 0 has no name.
 */
namespace Rebex.Security.Cryptography {
	public enum SignatureFormat {
		Raw = 1,
		Pkcs
	}
}
