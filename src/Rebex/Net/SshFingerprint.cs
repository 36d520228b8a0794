using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// The fingerprint of an SSH public key: the SHA-256 hash of its key blob.
	/// </summary>
	public class SshFingerprint
	{
		private readonly byte[] hash;

		internal SshFingerprint(byte[] keyBlob)
		{
			this.hash = HashComputer2.ComputeHash(HashingAlgorithmId.SHA256, keyBlob);
		}

		/// <summary>
		/// A copy of the hash bytes.
		/// </summary>
		public byte[] ToArray()
		{
			return (byte[])this.hash.Clone();
		}
	}
}
