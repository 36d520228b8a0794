/*
 * Holds the ClientKeyExchange body as the raw bytes after the header (field) and, on the client
 * side, a 48-byte pre-master secret. The sender creates the secret with the version constructor,
 * then calls EncryptPreMaster to place the encrypted result in field. The receiver parses the
 * body, then calls DecryptPreMaster or DecryptWithCertificate to recover preMaster, or
 * ReadBoolPrefixed to get raw prefixed data. How field is framed is chosen by the caller: SSL 3.0
 * uses no length prefix for the encrypted value, later versions a two-byte one, and the data
 * constructor a one- or two-byte one.
 */
using System;
using Rebex.Net;
using Rebex.Security.Certificates;

internal class ClientKeyExchangeMessage : HandshakeMessage3
{
	/// <summary>
	/// Protocol value for SSL 3.0, the only version whose encrypted value carries no length prefix
	/// here.
	/// </summary>
	private const int Ssl30Version = 0x0300;

	private byte [] preMaster;
	private byte [] field;

	public override int Length
	{
		get { return this.field.Length + 4; }
	}

	public override void WriteTo(byte[] message, int offset)
	{
		base.WriteTo(message, offset);
		field.CopyTo (message, offset + 4);
	}

	public int ProtocolVersion
	{
		// Reads the first two bytes big-endian, e.g. 0x03 0x01 gives 0x0301; after either
		// byte-array constructor preMaster is null until a decrypt call sets it.
		get { return (preMaster [0] << 8) + preMaster [1]; }
	}

	public byte [] PreMasterBytes
	{
		get { return preMaster; }
	}

	public ClientKeyExchangeMessage (byte [] buffer, int offset, int length) :
		base (TlsContentType2.ClientKeyExchange)
	{
		// Keeps everything after the four-byte header without interpreting it, since the prefix
		// size is only known once the caller picks a GetField variant.
		field = new byte [length - 4];
		Array.Copy (buffer, offset + 4, field, 0, length - 4);
	}

	// Stores the data with a length prefix of the given size (0, 1 or 2 bytes)
	private void SetField (byte [] data, int prefixLength)
	{
		switch (prefixLength)
		{
			case 0:
				// Keeps a reference to data itself rather than a copy.
				field = data;
				return;
			case 1:
				// The one-byte prefix caps the data at 255 bytes; e.g. 5 bytes become [0x05,
				// b0..b4].
				if (data.Length > 255)
					throw new TlsException (AlertCode.InternalError, StringLookup.GetString (275));
				field = new byte [data.Length + 1];
				field [0] = (byte)data.Length;
				data.CopyTo (field, 1);
				return;
			case 2:
				if (data.Length > 65535)
					throw new TlsException (AlertCode.InternalError, StringLookup.GetString (275));
				field = new byte [data.Length + 2];
				field [0] = (byte)(data.Length >> 8);
				field [1] = (byte)(data.Length & 0xff);
				data.CopyTo (field, 2);
				return;
			default:
				throw new ArgumentException (StringLookup.GetString (257), StringLookup.GetString (294));
		}
	}

	private void SetPrefixedField (byte [] data, bool shortPrefix)
	{
		SetField (data, shortPrefix ? 1 : 2);
	}

	private void SetProtocolField (int protocol, byte [] data)
	{
		SetField (data, protocol == Ssl30Version ? 0 : 2);
	}

	public void EncryptPreMaster (int protocol, DiffieHellmanHelper helper)
	{
		byte [] encrypted = helper.Encrypt (preMaster);
		SetProtocolField (protocol, encrypted);
	}

	// Reads the data stored with a length prefix of the given size (0, 1 or 2 bytes)
	private byte [] GetField (int prefixLength)
	{
		int length;
		byte [] data;

		switch (prefixLength)
		{
			case 0:
				return field;
			case 1:
				length = field.Length - 1;
				// Rejects an empty value and any prefix that disagrees with the remaining bytes;
				// for [0x00, 0x03, a, b, c] the prefix 3 matches and a, b, c are returned.
				if (length <= 0 || field [0] != length)
					throw new TlsException (AlertCode.DecodeError, StringLookup.GetString (1921));
				data = new byte [length];
				Array.Copy (field, 1, data, 0, length);
				return data;
			case 2:
				length = field.Length - 2;
				if (length <= 0 || field [0] * 256 + field [1] != length)
					throw new TlsException (AlertCode.DecodeError, StringLookup.GetString (1921));
				data = new byte [length];
				Array.Copy (field, 2, data, 0, length);
				return data;
			default:
				throw new ArgumentException (StringLookup.GetString (257), StringLookup.GetString (294));
		}
	}

	public byte [] ReadBoolPrefixed (bool shortPrefix)
	{
		return GetField (shortPrefix ? 1 : 2);
	}

	private byte [] GetProtocolField (int protocol)
	{
		return GetField (protocol == Ssl30Version ? 0 : 2);
	}

	public void DecryptPreMaster (int protocol, DiffieHellmanHelper helper)
	{
		byte [] encrypted = GetProtocolField (protocol);
		preMaster = helper.Decrypt (encrypted);
	}

	public void DecryptWithCertificate (int protocol, Certificate key)
	{
		byte [] encrypted = GetProtocolField (protocol);
		// The received secret is decrypted with the certificate's private key.
		preMaster = key.Decrypt (encrypted, true);
	}

	public ClientKeyExchangeMessage (int version) : base (TlsContentType2.ClientKeyExchange)
	{
		// The version is written after FillRandom, so the first two bytes always carry it for
		// ProtocolVersion to read back.
		preMaster = new byte [48];
		ByteUtils.FillRandom (preMaster, 2, 46);
		preMaster [0] = (byte)((version >> 8) & 0xff);
		preMaster [1] = (byte)(version & 0xff);
	}

	public ClientKeyExchangeMessage (byte [] data, bool shortPrefix) : base (TlsContentType2.ClientKeyExchange)
	{
		// preMaster stays null here; this form only carries caller-supplied data for sending.
		SetPrefixedField (data, shortPrefix);
	}
}
