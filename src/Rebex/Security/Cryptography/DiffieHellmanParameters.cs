using System;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Represents generic DiffieHellman parameters.
	/// </summary>
	[Serializable]
	public struct DiffieHellmanParameters
	{
		/// <summary>
		/// Copying this struct copies the array references, so copies share the same byte buffers.
		/// </summary>
		public byte[] P;
		public byte[] G;
		public byte[] X;
		public byte[] Y;
	}
}
