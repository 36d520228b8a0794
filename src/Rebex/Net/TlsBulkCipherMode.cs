using System;
using System.ComponentModel;

namespace Rebex.Net
{
	internal enum TlsBulkCipherMode
	{
		None		= 0x0,
		CBC			= 0x1,
		Stream		= 0x2,
		[Obsolete("TlsBulkCipherMode.GCM has been superseded by TlsBulkCipherMode.AEAD.", false), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		GCM			= 0x4,      /* Galois/Counter (AES only) */
		/// <summary>
		/// AEAD is the same value as GCM, 0x4, so the two names are interchangeable.
		/// </summary>
		AEAD		= GCM,      /* Authenticated encryption with additional data (AES only) */
	}
}
