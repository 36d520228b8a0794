/*
 * Lists signature padding choices, where Default is zero and is therefore the value of an unset
 * field.
 */
namespace Rebex.Security.Cryptography {
	public enum SignaturePaddingScheme {
		Default = 0,
		Pkcs1 = 1,
		Pss = 2
	}
}
