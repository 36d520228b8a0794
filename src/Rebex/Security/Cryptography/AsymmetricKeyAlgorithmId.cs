using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Identifies a public-private pair of algorithms used in a cryptographic transformation.
	/// </summary>
	public enum AsymmetricKeyAlgorithmId
	{
		/// <summary>
		/// RSA is the public-key cryptosystem for both public-key encryption and digital signatures. Recommended for uses both inside and outside US.
		/// </summary>
		RSA = 0,
		/// <summary>
		/// Digital signatures. Initially developed by NIST. US Federal Government's standard. Recommended for uses outside US. Acceptable for uses inside US.
		/// </summary>
		DSA = 1,
		/// <summary>
		/// DiffieHellman key exchange protocol. Allows to establish a shared secret between two parties that can be used for secret communication.
		/// </summary>
		DiffieHellman = 3,
		/// <summary>
		/// Elliptic Curve Digital Signature Algorithm. A variant of the Digital Signature Algorithm (DSA) that operates on elliptic curve groups. Initially developed by NIST. US Federal Government's standard. Announced publically in 1999.
		/// </summary>
		ECDsa = 5,
		/// <summary>
		/// Elliptic Curve DiffieHellman key exchange protocol. Allows to establish a shared secret between two parties that can be used for secret communication using the elliptic curve cryptography.
		/// </summary>
		ECDH = 6,
	    /// <summary>
	    /// A digital signature algorithm that uses elliptic curve cryptography and the Edwards curve Curve25519.
	    /// </summary>
	    EdDsa = 7,
	}
}
