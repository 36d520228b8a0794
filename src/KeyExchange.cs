/*
 * Base for key exchange methods, holding the negotiated host key algorithm name and the helpers
 * they share to build the exchange hash and check the server's signature. Subclasses implement
 * ProcessKeyExchange and write hash fields as big-endian four-byte integers and length-prefixed
 * byte strings.
 */
using System;
using System.IO;
using Rebex.Net;
using Rebex.Security.Certificates;

internal abstract class KeyExchange
{
	private readonly string hostKeyAlgorithm;

	public KeyExchange(string hostKeyAlgorithm)
	{
		this.hostKeyAlgorithm = hostKeyAlgorithm;
	}

	/// <summary>
	/// Writes data.Length as four big-endian bytes and then the data; for example, three bytes AA
	/// BB CC become 00 00 00 03 AA BB CC.
	/// </summary>
	protected static void WriteLengthPrefixed(Stream stream, byte[] data)
	{
		byte[] bytes = BitConverter.GetBytes(data.Length);
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(bytes, 0, bytes.Length);
		}
		stream.Write(bytes, 0, bytes.Length);
		stream.Write(data, 0, data.Length);
	}

	/// <summary>
	/// Writes four bytes, most significant first, whatever the machine's byte order.
	/// </summary>
	protected static void WriteUInt32(Stream stream, int value)
	{
		byte[] bytes = BitConverter.GetBytes(value);
		if (BitConverter.IsLittleEndian)
		{
			Array.Reverse(bytes, 0, bytes.Length);
		}
		stream.Write(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// A host key algorithm mismatch throws immediately, but a failed signature is returned as an
	/// exception so callers can retry with another hash before throwing. Null means the signature
	/// verified, and pubKey is set even when verification fails.
	/// </summary>
	protected SshException VerifySignature(byte[] hostKey, byte[] hash, byte[] signature, out SshPublicKey pubKey)
	{
		SshHostKeyAlgorithm sshHostKeyAlgorithm = SshPublicKey.GetAlgorithm(this.hostKeyAlgorithm);
		// For certificate host keys the blob is parsed as a certificate and no algorithm
		// comparison is made.
		if (sshHostKeyAlgorithm == SshHostKeyAlgorithm.Certificate)
		{
			Certificate cert = new Certificate(hostKey);
			pubKey = new SshPublicKey(cert);
		}
		else
		{
			pubKey = new SshPublicKey(hostKey);
			if (pubKey.KeyAlgorithm != sshHostKeyAlgorithm)
			{
				throw new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(9669));
			}
		}
		if (!pubKey.VerifySignature(hash, signature, this.hostKeyAlgorithm))
		{
			return new SshException(SshDisconnectReason.ProtocolError, StringLookup.GetString(9704));
		}
		return null;
	}

	/// <summary>
	/// Returns the same array when its first byte is below 128, else a copy one byte longer with a
	/// leading zero; for example, {0x80, 0x01} becomes {0x00, 0x80, 0x01}. An empty array throws
	/// IndexOutOfRangeException.
	/// </summary>
	internal static byte[] PrependZeroIfHighBit(byte[] value)
	{
		if (value[0] < 128)
		{
			return value;
		}
		byte[] array = new byte[value.Length + 1];
		value.CopyTo(array, 1);
		return array;
	}

	public abstract void ProcessKeyExchange(SshSession2 session, byte[] clientVersion, byte[] serverVersion, byte[] clientInit, byte[] serverInit, out IDerivedTransform transform, out byte[] exchangeHash, out SshPublicKey hostKey);
}
