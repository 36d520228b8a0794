/*
 * SSH cipher families as bit flags on a long; Any is 0x3F, the OR of all six ciphers.
 */
using System;

namespace Rebex.Net
{
	[Flags]
	public enum SshEncryptionAlgorithm : long
	{
		None                = 0x0L,
		RC4                 = 0x1L,
		TripleDES			= 0x2L,
		AES					= 0x4L,
		Blowfish			= 0x8L,
		Twofish				= 0x10L,
		Chacha20Poly1305    = 0x20L,
		Any					= (RC4|TripleDES|AES|Blowfish|Twofish|Chacha20Poly1305)
	}
}
