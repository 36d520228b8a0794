using System;

namespace Rebex.Net
{
	/// <summary>
	/// Each algorithm is one bit, so an allowed set is the bitwise OR of its members.
	/// </summary>
	[Flags]
	public enum SshKeyExchangeAlgorithm
	{
		None							= 0x0,
		DiffieHellmanGroup1SHA1			= 0x1,		/* #1 key length is constantly 1024 bit, SHA1 hashing */
		DiffieHellmanGroup14SHA1		= 0x2,		/* #14 key length is constantly 2048 bit, SHA1 hashing */
		DiffieHellmanGroupExchangeSHA1	= 0x4,		/* client chooses key length, SHA1 hashing */
		DiffieHellmanGroupExchangeSHA256= 0x8,		/* client chooses key length, SHA256 hashing */
		ECDiffieHellmanNistP256 		= 0x10,		/* 256bit curve, SHA256 hashing */
		ECDiffieHellmanNistP384 		= 0x20,		/* 384bit curve, SHA384 hashing */
		ECDiffieHellmanNistP521 		= 0x40,		/* 521bit curve, SHA512 hashing */
		Curve25519						= 0x80,		/* 256bit curve, SHA256 hashing */
		DiffieHellmanOakleyGroupSHA256	= 0x100,
		DiffieHellmanOakleyGroupSHA512	= 0x200,

		/// <summary>
		/// Any ORs all ten bits, 0x001 through 0x200, giving 0x3FF; a new algorithm must be added
		/// here to be part of Any.
		/// </summary>
		Any								= DiffieHellmanGroup1SHA1 | DiffieHellmanGroup14SHA1 | DiffieHellmanGroupExchangeSHA1 | DiffieHellmanGroupExchangeSHA256 | ECDiffieHellmanNistP256 | ECDiffieHellmanNistP384 | ECDiffieHellmanNistP521 | Curve25519 | DiffieHellmanOakleyGroupSHA256 | DiffieHellmanOakleyGroupSHA512,
	}
}
