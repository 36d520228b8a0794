namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Identifies a public-private pair of algorithms used in a cryptographic transformation.
	/// </summary>
	public enum KeyAlgorithm
	{
		/// <summary>
		/// Keys of this algorithm are not supported.
		/// </summary>
		Unsupported = -1,
		/// <summary>
		/// RSA PKCS#1 Encryption Algorithm. RSA is a public-key cryptosystem for both public-key encryption and digital signatures. Recommended for uses both inside and outside US.
		/// </summary>
		RSA = 0,
	    /// <summary>
		/// DSA Digital signatures. Initially developed by NIST. US Federal Government's standard. Recommended for uses outside US. Acceptable for uses inside US.
		/// </summary>
		DSA = 1,
		/// <summary>
		/// Elliptic Curve Digital Signature Algorithm. A variant of the Digital Signature Algorithm (DSA) that operates on elliptic curve groups. Initially developed by NIST. US Federal Government's standard. Announced publicly in 1999.
		/// </summary>
		ECDsa = 3,
        /// <summary>
        /// A digital signature algorithm that uses elliptic curve cryptography and the Edwards curve Curve25519.
        /// </summary>
        ED25519 = 4,
	}
}
