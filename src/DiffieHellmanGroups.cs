using Rebex.Security.Cryptography;

/// <summary>
/// The finite-field Diffie-Hellman groups TLS names in its supported groups (RFC 7919).
/// </summary>
internal static class DiffieHellmanGroups
{
	public static bool IsSupportedGroup(ExtensionType2 group)
	{
		return GetPrime(group) != null;
	}

	/// <summary>
	/// Returns the prime and generator of the named group; the arrays are copies.
	/// </summary>
	public static DiffieHellmanParameters GetGroupParameters(ExtensionType2 group)
	{
		byte[] prime = GetPrime(group);
		if (prime == null)
			throw ExceptionFactory.ArgumentOutOfRange("group", group, null);

		DiffieHellmanParameters parameters = new DiffieHellmanParameters();
		parameters.P = (byte[])prime.Clone();
		parameters.G = (byte[])DhGroupData.Generator.Clone();
		return parameters;
	}

	private static byte[] GetPrime(ExtensionType2 group)
	{
		switch (group)
		{
			case ExtensionType2.Ffdhe2048:
				return DhGroupData.Ffdhe2048;
			case ExtensionType2.Ffdhe3072:
				return DhGroupData.Ffdhe3072;
			case ExtensionType2.Ffdhe4096:
				return DhGroupData.Ffdhe4096;
			case ExtensionType2.Ffdhe6144:
				return DhGroupData.Ffdhe6144;
			case ExtensionType2.Ffdhe8192:
				return DhGroupData.Ffdhe8192;
			default:
				return null;
		}
	}
}
