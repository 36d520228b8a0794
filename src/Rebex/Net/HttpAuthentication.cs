/*
 * Authentication schemes as bit flags; Any is 0x1F, the OR of all five schemes.
 */
using System;

namespace Rebex.Net
{
	[Flags]
	internal enum HttpAuthentication
	{
		None = 0x0,
		Basic = 0x1,
		Digest = 0x2,
		Ntlm = 0x4,
		Kerberos = 0x8,
		Negotiate = 0x10,
		Any = 0x1F,
	}
}
