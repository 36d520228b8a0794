/*
 * Static helpers for key exchange: converting between a pair of encoded byte strings and one
 * fixed-width block, importing an elliptic-curve public key after checking its curve, and mapping
 * host key algorithms to names. They also turn a failed algorithm negotiation into an SshException
 * with a hint drawn from the server's offered names. ValidateKeyExchange checks each negotiated
 * category in a fixed order and reports only the first one that is missing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Rebex.Net;
using Rebex.Security.Cryptography;

internal static class KeyExchangeUtilities
{
	/// <summary>
	/// Reads two encoded byte strings and right-aligns each in its own half of a 2*size block,
	/// zero-filling on the left. With size 32, a 31-byte first value lands at offset 1 and a
	/// 32-byte second value at offset 32. Either value longer than size is rejected with a
	/// CryptographicException.
	/// </summary>
	public static byte[] ComputeKeyBlock(byte[] data, int size)
	{
		BinaryBuffer buffer = new BinaryBuffer(data);
		byte[] array = buffer.ReadEncodedBytes();
		byte[] array2 = buffer.ReadEncodedBytes();
		if (array.Length > size || array2.Length > size)
		{
			throw new CryptographicException(StringLookup.GetString(9294));
		}
		data = new byte[size * 2];
		array.CopyTo(data, size - array.Length);
		array2.CopyTo(data, size * 2 - array2.Length);
		return data;
	}

	/// <summary>
	/// Reverses the layout above: data must be exactly 2*size bytes, and each half is written back
	/// as an encoded byte string with its leading zeros kept.
	/// </summary>
	public static byte[] HashHalves(byte[] data, int size)
	{
		if (data.Length != size * 2)
		{
			throw new CryptographicException(StringLookup.GetString(9294));
		}
		BinaryBuffer buffer = new BinaryBuffer();
		buffer.WriteEncodedBytes(data, 0, size);
		buffer.WriteEncodedBytes(data, size, size);
		return buffer.ToArray();
	}

	/// <summary>
	/// Reads a curve name and the key bytes. The key is imported only when that name's OID equals
	/// the expected oid; otherwise a CryptographicException is thrown and no helper is created.
	/// </summary>
	public static DiffieHellmanHelper ImportPublicKey(AsymmetricKeyAlgorithmId algorithm, string oid, DataReader reader)
	{
		string text = reader.ReadString();
		byte[] array = reader.ReadCountedBytes(false);
		if (oid == AlgorithmNames.GetCurveOid(text))
		{
			DiffieHellmanHelper key = new DiffieHellmanHelper();
			key.ImportRaw(algorithm, oid, array, PublicKeyFormat.PublicKey);
			return key;
		}
		throw new CryptographicException(StringLookup.GetString(9333));
	}

	/// <summary>
	/// Only these six host key algorithms have names; any other value yields null.
	/// </summary>
	public static string GetHostKeyAlgorithmName(SshHostKeyAlgorithm algorithm)
	{
		switch (algorithm)
		{
		case SshHostKeyAlgorithm.RSA:
			return StringLookup.GetString(22367);
		case SshHostKeyAlgorithm.DSS:
			return StringLookup.GetString(22374);
		case SshHostKeyAlgorithm.ED25519:
			return StringLookup.GetString(22495);
		case SshHostKeyAlgorithm.ECDsaNistP256:
			return StringLookup.GetString(22483);
		case SshHostKeyAlgorithm.ECDsaNistP384:
			return StringLookup.GetString(22527);
		case SshHostKeyAlgorithm.ECDsaNistP521:
			return StringLookup.GetString(22507);
		default:
			return null;
		}
	}

	/// <summary>
	/// Returns normally only when key exchange, host key and both ciphers were negotiated and each
	/// direction has a MAC or an AEAD cipher. Otherwise it throws a protocol error naming the first
	/// failing category, with a hint in Detail when one was built.
	/// </summary>
	internal static void ValidateKeyExchange(KeyExchangeInitMessage message, SshKeyExchangeAlgorithm keyExchange, SshHostKeyAlgorithm hostKey, CipherDescriptor encryptionClientToServer, CipherDescriptor encryptionServerToClient, MacDescriptor macClientToServer, MacDescriptor macServerToClient)
	{
		string source = null;
		string category;
		if (keyExchange == SshKeyExchangeAlgorithm.None)
		{
			string[] array = SshSettings.GetAllKeyExchangeNames();
			category = StringLookup.GetString(9314);
			source = DescribeMismatch(message.KeyExchangeAlgorithms, array);
		}
		else if (hostKey == SshHostKeyAlgorithm.None)
		{
			string[] array2 = SshSettings.GetAllHostKeyNames();
			category = StringLookup.GetString(9237);
			source = DescribeMismatch(message.ServerHostKeyAlgorithms, array2);
		}
		else if (encryptionClientToServer == null || encryptionServerToClient == null)
		{
			string[] array3 = SshSettings.GetAllEncryptionNames();
			category = StringLookup.GetString(9228);
			source = DescribeMismatch(message.EncryptionClientToServer, array3);
			if (string.IsNullOrEmpty(source))
			{
				source = DescribeMismatch(message.EncryptionClientToServer, array3);
			}
		}
		else
		{
			// An AEAD cipher needs no separate MAC, so a null MAC is accepted in that direction.
			if ((macClientToServer != null || encryptionClientToServer.IsAead) && (macServerToClient != null || encryptionServerToClient.IsAead))
			{
				return;
			}
			string[] array4 = SshSettings.GetAllMacNames();
			category = StringLookup.GetString(9217);
			source = null;
			// The client-to-server direction is described first; server-to-client is examined only
			// if that gave no text.
			if (!encryptionClientToServer.IsAead && macClientToServer == null)
			{
				source = DescribeMismatch(message.MacClientToServer, array4);
			}
			if (!encryptionServerToClient.IsAead && macServerToClient == null && string.IsNullOrEmpty(source))
			{
				source = DescribeMismatch(message.MacServerToClient, array4);
			}
		}
		SshException ex = new SshException(SshDisconnectReason.ProtocolError, StringUtilities.Format(StringLookup.GetString(9277), new object[] { category }));
		if (source != null)
		{
			ex.Detail = StringLookup.GetString(9413) + source;
		}
		throw ex;
	}

	/// <summary>
	/// Records the first offered name that IsKnownMacName accepts, the first one not taken by that
	/// check that is in the supported list, and the first known key exchange name. The text names
	/// the first of these if found, else the second, and appends the key exchange name only when no
	/// supported name was found. With no matches the result is an empty string.
	/// </summary>
	private static string DescribeMismatch(IList<string> offered, IList<string> supported)
	{
		string text = "";
		string knownName = null;
		string supportedName = null;
		string alternativeName = null;
		foreach (string name in offered)
		{
			if (knownName == null && SshSettings.IsKnownMacName(name))
			{
				knownName = name;
			}
			else if (supportedName == null && supported.Contains(name))
			{
				supportedName = name;
			}
			if (alternativeName == null && SshSettings.IsKnownKeyExchangeName(name))
			{
				alternativeName = name;
			}
		}
		if (knownName != null)
		{
			text = StringLookup.GetString(9408) + knownName + StringLookup.GetString(9454);
		}
		else if (supportedName != null)
		{
			text = StringLookup.GetString(9408) + supportedName + StringLookup.GetString(9407);
		}
		if (supportedName == null && alternativeName != null)
		{
			text = text + ((text == null) ? StringLookup.GetString(9548) : StringLookup.GetString(9561));
			text = text + StringLookup.GetString(9541) + alternativeName + StringLookup.GetString(9593);
		}
		return text;
	}
}
