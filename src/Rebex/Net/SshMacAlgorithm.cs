/*
 * SSH MAC hashes as bit flags on a long; Any is 0xF, covering all four.
 */
using System;

namespace Rebex.Net
{
	[Flags]
	public enum SshMacAlgorithm : long
	{
		None				= 0x0,
		MD5					= 0x1,
		SHA1				= 0x2,
		SHA256				= 0x4,
		SHA512				= 0x8,
		Any					= MD5|SHA1|SHA256|SHA512,
	}
}
