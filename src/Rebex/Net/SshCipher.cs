namespace Rebex.Net
{
	/// <summary>
	/// The algorithms negotiated for a session; None before the first key exchange.
	/// </summary>
	internal class SshCipher
	{
		public static readonly SshCipher None = new SshCipher(null, null, null, null, default(SshKeyExchangeAlgorithm), null, default(SshHostKeyAlgorithm), null, false, false);

		private readonly MacDescriptor _sendMac;

		private readonly MacDescriptor _receiveMac;

		private readonly CipherDescriptor _encryptor;

		private readonly CipherDescriptor _decryptor;

		private readonly SshKeyExchangeAlgorithm _keyExchangeAlgorithm;

		private readonly string _keyExchangeName;

		private readonly SshHostKeyAlgorithm _hostKeyAlgorithm;

		private readonly string _hostKeyName;

		private readonly bool _sendCompression;

		private readonly bool _receiveCompression;

		internal SshCipher(MacDescriptor sendMac, MacDescriptor receiveMac, CipherDescriptor encryptor, CipherDescriptor decryptor, SshKeyExchangeAlgorithm keyExchangeAlgorithm, string keyExchangeName, SshHostKeyAlgorithm hostKeyAlgorithm, string hostKeyName, bool sendCompression, bool receiveCompression)
		{
			this._sendMac = sendMac;
			this._receiveMac = receiveMac;
			this._encryptor = encryptor;
			this._decryptor = decryptor;
			this._keyExchangeAlgorithm = keyExchangeAlgorithm;
			this._keyExchangeName = keyExchangeName;
			this._hostKeyAlgorithm = hostKeyAlgorithm;
			this._hostKeyName = hostKeyName;
			this._sendCompression = sendCompression;
			this._receiveCompression = receiveCompression;
		}
	}
}
