/*
 * Send-only message that writes byte 30 and the public key as one byte block; subclasses can read
 * the stored key through GetPublicKey.
 */
using Rebex.Net;

internal class KeyExchangeInitMessage2 : SerializableBase
{
	private byte[] publicKey;

	public override void WriteTo(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 30);
		SerializableBase.WriteBytes(writer, this.publicKey, false);
	}

	protected byte[] GetPublicKey()
	{
		return this.publicKey;
	}

	public KeyExchangeInitMessage2(byte[] publicKey)
	{
		this.publicKey = publicKey;
	}
}
