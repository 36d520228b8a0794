using System;

namespace Rebex.Net
{
	/// <summary>
	/// Raised while the server host key is verified; the handler sets Accept to trust the key.
	/// </summary>
	internal class SshFingerprintEventArgs : EventArgs
	{
		private readonly SshPublicKey _key;

		private bool _accept;

		internal SshFingerprintEventArgs(SshPublicKey key)
		{
			this._key = key;
		}

		public SshPublicKey Key => this._key;

		public bool Accept
		{
			get
			{
				return this._accept;
			}
			set
			{
				this._accept = value;
			}
		}
	}
}
