/*
 * Lists private key formats, whose members take implicit values 0 through 4 in declared order.
 */
namespace Rebex.Security.Cryptography.Pkcs {
	public enum PrivateKeyFormat
	{
		Base64Pkcs8,
		Putty,
		OpenSsh,
		RawPkcs8,
		NewOpenSsh
	}
}
