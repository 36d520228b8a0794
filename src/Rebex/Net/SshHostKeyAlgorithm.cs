/*
 * SSH host key algorithms as bit flags; Any is 0x7F, the OR of all seven algorithms besides None.
 */
using System;

namespace Rebex.Net
{
	[Flags]
	public enum SshHostKeyAlgorithm
	{
		None				= 0x0,
		RSA					= 0x1,
		DSS					= 0x2,
		Certificate       	= 0x4,
		ED25519				= 0x8,
		ECDsaNistP256		= 0x10,
		ECDsaNistP384		= 0x20,
		ECDsaNistP521		= 0x40,
		Any					= (RSA|DSS|Certificate|ED25519|ECDsaNistP256|ECDsaNistP384|ECDsaNistP521),
	}
}
