using System;
using System.ComponentModel;

namespace Rebex.Net
{
	[Flags]
	public enum SshEncryptionMode
	{
		None				= 0x0,		/* undefined, unencrypted */
		CBC					= 0x1,
		CTR					= 0x2,
		[Obsolete("SshEncryptionMode.GCM has been superseded by SshEncryptionMode.AEAD.", false), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		GCM					= 0x4,      /* Galois/Counter (AES only) */
		/// <summary>
		/// AEAD has GCM's value 0x4, so either name sets and tests the same bit.
		/// </summary>
		AEAD                = GCM,      /* Authenticated encryption with additional data (AES only) */
		/// <summary>
		/// Any = 0x1|0x2|0x4 = 0x7.
		/// </summary>
		Any					= CBC|CTR|AEAD,
	}
}
