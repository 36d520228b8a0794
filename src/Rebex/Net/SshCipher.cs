namespace Rebex.Net
{
	/// <summary>
	/// The algorithms negotiated for a session; None before the first key exchange. Nothing reads
	/// the algorithms back, so none of them is kept.
	/// </summary>
	internal class SshCipher
	{
		public static readonly SshCipher None = new SshCipher(null, null, null, null, default(SshKeyExchangeAlgorithm), null, default(SshHostKeyAlgorithm), null, false, false);

		internal SshCipher(MacDescriptor sendMac, MacDescriptor receiveMac, CipherDescriptor encryptor, CipherDescriptor decryptor, SshKeyExchangeAlgorithm keyExchangeAlgorithm, string keyExchangeName, SshHostKeyAlgorithm hostKeyAlgorithm, string hostKeyName, bool sendCompression, bool receiveCompression)
		{
		}
	}
}
