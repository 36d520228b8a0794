/*
 * Keeps a shared registry of license keys and decides for a provider whether it runs licensed or
 * as a trial, or fails with a thrown ConfigurationException. RegisterLicense parses text keys into
 * byte arrays whose first byte is a kind letter. It stores each one both by name and in an ordered
 * list, and RemoveLicense undoes that. ResolveLicense tries the listed keys in order: 'A'/'T' keys
 * go through an RSA-recovered trial check and 'F' keys through a DSA-signed feature check. It then
 * falls back to a key read from the tail of the provider's assembly file. Every access to the two
 * collections happens under a lock on the dictionary.
 */
using System;
using System.Collections.Generic;

internal static class LicenseValidator
{
	private const byte KeyPrefix = 65;

	private const int EmbeddedKeyLength = 32;

	private const string TrialTooOldMessage = "Your trial version is too old. Please contact support@vendor.example to get a suitable trial key.";

	/// <summary>
	/// Besides mapping names to parsed keys, this dictionary is the lock object for both
	/// collections; keyList holds the same arrays in registration order, which is the order
	/// ResolveLicense tries them.
	/// </summary>
	private static Dictionary<string, byte[]> registeredKeys = new Dictionary<string, byte[]>();

	private static List<byte[]> keyList = new List<byte[]>();

	internal static ConfigurationException RegisterLicense(string name, string key)
	{
		lock (registeredKeys)
		{
			byte[] void2;
			// Parsing runs before any change, so a malformed key leaves the registry untouched and
			// its error is returned rather than thrown.
			ConfigurationException bms2 = ParseKey(key, out void2);
			if (bms2 != null)
			{
				return bms2;
			}
			if (registeredKeys.TryGetValue(name, out byte[] value))
			{
				registeredKeys[name] = void2;
				// The old array is removed from the list by reference, so re-registering a name
				// moves its key to the end of the try order.
				keyList.Remove(value);
			}
			else
			{
				registeredKeys.Add(name, void2);
			}
			keyList.Add(void2);
			return null;
		}
	}

	internal static void RemoveLicense(string name)
	{
		lock (registeredKeys)
		{
			if (registeredKeys.TryGetValue(name, out byte[] value))
			{
				registeredKeys.Remove(name);
				keyList.Remove(value);
			}
		}
	}

	private static string GetAssemblyLocation(System.Reflection.Assembly assembly)
	{
		if (assembly == null)
		{
			return null;
		}
		return assembly.Location;
	}

	private static byte[] ReadEmbeddedKey(string path)
	{
		try
		{
			using System.IO.FileStream fileStream = FileHelper.OpenFileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
			// The file's last 32 bytes get the 'A' kind byte in front, giving the same layout
			// ParseKey produces so ValidateTrialKey can handle it like any registered trial key.
			byte[] array = new byte[33];
			array[0] = 65;
			// Seeking before the start of a file shorter than 32 bytes raises IOException, which
			// the handler below turns into null.
			fileStream.Seek(-32L, System.IO.SeekOrigin.End);
			fileStream.Read(array, 1, 32);
			return array;
		}
		catch (System.ArgumentException)
		{
			return null;
		}
		catch (System.IO.IOException)
		{
			return null;
		}
		catch (System.UnauthorizedAccessException)
		{
			return null;
		}
	}

	private static ConfigurationException ValidateAssemblyKey(string path, string name, int version)
	{
		byte[] array = null;
		if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
		{
			array = ReadEmbeddedKey(path);
		}
		if (array == null)
		{
			return ConfigurationException.CreateWrapped(name);
		}
		return ValidateTrialKey(array, name, version);
	}

	private static ConfigurationException ParseKey(string key, out byte[] data)
	{
		if (string.IsNullOrEmpty(key))
		{
			data = null;
			return new ConfigurationException(StringLookup.GetString(123632));
		}
		// Padding and whitespace are trimmed first; a key made only of them becomes the '#'
		// marker, which ResolveLicense treats as a failing entry rather than an error here.
		key = key.Trim('=').Trim();
		if (key.Length == 0)
		{
			data = new byte[] { (byte)'#' };
			return null;
		}
		// The first character is clamped into byte range and must be an uppercase letter A–Z; 'P'
		// also yields the '#' marker.
		byte b2 = (byte)Math.Max(0, Math.Min(255, (int)key[0]));
		if (b2 < 65 || b2 > 90)
		{
			data = null;
			return new ConfigurationException(StringLookup.GetString(123546));
		}
		if (b2 == 80)
		{
			data = new byte[] { (byte)'#' };
			return null;
		}
		key = key.Substring(1);
		// Base64 needs a multiple of four characters, so the rest is padded: 10 remaining
		// characters give (10+3)/4*4 = 12, adding two '='.
		int num = (key.Length + 3) / 4 * 4;
		key = key.PadRight(num, '=');
		byte[] array = null;
		try
		{
			array = Convert.FromBase64String(key);
		}
		catch (FormatException)
		{
			data = null;
			return new ConfigurationException(StringLookup.GetString(123522));
		}
		data = new byte[array.Length + 1];
		data[0] = b2;
		array.CopyTo(data, 1);
		return null;
	}

	private static byte[] DecryptKey(byte[] key)
	{
		System.Security.Cryptography.RSAParameters parameters = default(System.Security.Cryptography.RSAParameters);
		// RSA public modulus placeholder
		byte[] array = new byte[32];
		byte[] exponent = new byte[3] { 1, 0, 1 };
		parameters.Modulus = array;
		parameters.Exponent = exponent;
		ManagedRsa rsa = new ManagedRsa(true);
		rsa.ImportParameters(parameters);
		// The kind byte is dropped and the public-key operation is applied to the rest, which
		// recovers the signed payload; any CryptographicException, including bad padding, yields
		// null.
		byte[] array2 = new byte[key.Length - 1];
		Array.Copy(key, 1, array2, 0, array2.Length);
		byte[] result;
		try
		{
			result = rsa.EncryptValue(array2);
			result = ManagedRsa.RemovePkcs1Padding(result, 7, true);
		}
		catch (System.Security.Cryptography.CryptographicException)
		{
			result = null;
		}
		return result;
	}

	private static void ParseKeyData(byte[] data, out System.DateTime validFrom, out System.DateTime validTo, out int maxVersion, out int options)
	{
		// Bytes 0–1 are a big-endian day count added to a fixed base date to give the end of
		// validity, e.g. 0x01,0x2C gives 300 days; the window starts 64 days earlier.
		int days = data[0] * 256 + data[1];
		int num = data[2] * 256 + data[3];
		options = data[4];
		maxVersion = num;
		validTo = new System.DateTime(2010, 12, 31).AddDays(days);
		validFrom = validTo.AddDays(-64.0);
	}

	private static ConfigurationException ValidateTrialKey(byte[] key, string name, int version)
	{
		byte[] array = DecryptKey(key);
		if (array == null)
		{
			return new ConfigurationException(StringLookup.GetString(123555));
		}
		ParseKeyData(array, out var @from, out var to2, out var num, out var num2);
		// Option bit 1 rejects the key with the same wrapped error used when no key is found.
		if ((num2 & 1) != 0)
		{
			return ConfigurationException.CreateWrapped(name);
		}
		// 65535 disables the version limit and a non-positive version skips it; with a limit of 5,
		// version 3 is rejected.
		if (num < 65535 && version > 0 && version < num)
		{
			return new ConfigurationException(StringLookup.GetString(123726));
		}
		System.DateTime now = System.DateTime.Now;
		if (now < @from)
		{
			return new ConfigurationException(StringLookup.GetString(123697));
		}
		if (now > to2)
		{
			return ConfigurationException.CreateWrappedInternal(name);
		}
		return null;
	}

	private static ConfigurationException ValidateFullKey(byte[] key, Feature features, string name, int version)
	{
		// Layout is kind byte, 40 signature bytes, then a masked payload; 45 is the smallest
		// length leaving room for the payload's leading 4-byte value.
		if (key.Length < 45)
		{
			return new ConfigurationException(StringLookup.GetString(123892));
		}
		byte[] array = new byte[40];
		Array.Copy(key, 1, array, 0, 40);
		byte[] array2 = new byte[key.Length - 41];
		for (int i = 0; i < array2.Length; i++)
		{
			// The payload is unmasked by XOR with the signature bytes repeated: payload byte 40
			// reuses signature byte 0.
			array2[i] = (byte)(key[i + 41] ^ key[i % 40 + 1]);
		}
		System.DateTime now = System.DateTime.UtcNow;
		string s = StringLookup.GetString(123802);
		Rebex.Security.Cryptography.Pkcs.PublicKeyInfo publicKeyInfo = new Rebex.Security.Cryptography.Pkcs.PublicKeyInfo();
		using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(TextEncodings.AsciiEncoding.GetBytes(s)))
		{
			publicKeyInfo.ReadFrom(memoryStream);
		}
		System.IDisposable disposable = null;
		ISignatureAlgorithm signer = null;
		// A key factory from the provider is preferred; the managed DSA class below is the
		// fallback when none is found or it yields no signature algorithm.
		IKeyFactory factory = KeyProvider.LoadKeyFromSource(StringLookup.GetString(126526));
		if (factory != null)
		{
			IKeyAlgorithm keyAlgorithm = factory.CreatePublicKey(publicKeyInfo);
			signer = keyAlgorithm as ISignatureAlgorithm;
			disposable = keyAlgorithm as System.IDisposable;
		}
		try
		{
			if (signer == null)
			{
				DsaAlgorithm dsa = new DsaAlgorithm(true);
				dsa.ImportParameters(publicKeyInfo.GetDsaParameters());
				signer = dsa;
			}
			if (!signer.VerifyHash(HashComputer2.ComputeHash(Rebex.Security.Cryptography.HashingAlgorithmId.SHA1, array2), array, SignatureSpec.Create(Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1, Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.DSA)))
			{
				return new ConfigurationException(StringLookup.GetString(126518));
			}
		}
		finally
		{
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
		BinaryBuffer avh2 = new BinaryBuffer(array2);
		// The leading 32-bit value is skipped; each later record is 7 bytes: a feature mask, a
		// type byte and a 16-bit limit.
		avh2.ReadUInt32BigEndian();
		bool flag = false;
		bool flag2 = false;
		while (avh2.Position2 < avh2.Length)
		{
			int num = avh2.ReadInt32BigEndian();
			int num2 = avh2.ReadByte();
			int num3 = avh2.ReadUInt16BigEndian();
			// With no requested features every record is skipped, so the method ends with the
			// generic error.
			if (features == 0)
			{
				continue;
			}
			Feature awf2 = FlagMapper.MapFlags((Mask)num);
			// A record counts only if its mapped mask covers all requested features; unknown types
			// are read and ignored.
			if ((awf2 & features) != features)
			{
				continue;
			}
			bool flag3 = false;
			bool flag4 = false;
			switch (num2)
			{
			case 1:
				if (version <= num3)
				{
					return null;
				}
				flag3 = true;
				break;
			case 2:
			{
				// Type 2 limits by date, counting days in UTC from the same base date the trial
				// check uses.
				System.DateTime t = new System.DateTime(2010, 12, 31, 0, 0, 0, System.DateTimeKind.Utc).AddDays(num3);
				if (now <= t)
				{
					return null;
				}
				flag4 = true;
				break;
			}
			}
			if (flag3)
			{
				flag = true;
			}
			if (flag4)
			{
				flag2 = true;
			}
		}
		// When several matching records fail, a version failure is reported ahead of an expiry.
		if (flag)
		{
			return new ConfigurationException(StringLookup.GetString(126684) + name + StringLookup.GetString(126667));
		}
		if (flag2)
		{
			return new ConfigurationException(StringLookup.GetString(126684) + name + StringLookup.GetString(126643));
		}
		return new ConfigurationException(StringLookup.GetString(126684) + name + StringLookup.GetString(126820));
	}

	internal static Choice ResolveLicense(ProviderInfo info)
	{
		Feature flags = info.Flags;
		string text = info.Name;
		int num = info.Ordinal;
		// Providers with no stage need no key.
		if (info.Features == Stage.None)
		{
			return Choice.Licensed;
		}
		lock (registeredKeys)
		{
			ConfigurationException fullKeyError = null;
			ConfigurationException trialKeyError = null;
			foreach (byte[] item in keyList)
			{
				// The first key that passes wins; each later trial attempt overwrites
				// trialKeyError, while a '#' marker only fills it when empty.
				switch ((char)item[0])
				{
				case '#':
					if (trialKeyError == null)
					{
						trialKeyError = ConfigurationException.CreateWrapped(text);
					}
					break;
				case 'A':
				case 'T':
					trialKeyError = ValidateTrialKey(item, text, num);
					if (trialKeyError == null)
					{
						return Choice.Trial;
					}
					break;
				case 'F':
					fullKeyError = ValidateFullKey(item, flags, text, num);
					if (fullKeyError == null)
					{
						return Choice.Licensed;
					}
					break;
				}
			}
			// The assembly fallback is skipped for embedded providers and browser hosts, and runs
			// only when the assembly's simple name equals the provider name.
			if (info.Features != Stage.Embedded && !CoreUtilities.IsBrowserHost)
			{
				System.Reflection.Assembly assembly = info.Assembly;
				System.Reflection.AssemblyName assemblyName = assembly.GetName();
				if (assemblyName != null && assemblyName.Name == text)
				{
					string location = GetAssemblyLocation(assembly);
					ConfigurationException assemblyKeyError = ValidateAssemblyKey(location, text, num);
					if (assemblyKeyError == null)
					{
						return Choice.Trial;
					}
					trialKeyError = trialKeyError ?? assemblyKeyError;
				}
			}
			// A full-key error takes precedence over a trial error, and the generic wrapped error
			// is used when no key was tried.
			throw fullKeyError ?? trialKeyError ?? ConfigurationException.CreateWrapped(text);
		}
	}
}
