using Rebex.Security.Cryptography;

/// <summary>
/// The well-known Diffie-Hellman groups by their IKE group number (RFC 2409, RFC 3526), as SSH
/// uses them for its fixed-group key exchanges.
/// </summary>
internal static class DiffieHellmanPresets
{
	/// <summary>
	/// Returns the prime and generator of the group with the given number (1, 2, 5, 14, 15, 16,
	/// 17 or 18); the arrays are copies.
	/// </summary>
	public static DiffieHellmanParameters GetWellKnownGroup(int group)
	{
		byte[] prime;
		switch (group)
		{
			case 1:
				prime = DhGroupData.Oakley768;
				break;
			case 2:
				prime = DhGroupData.Oakley1024;
				break;
			case 5:
				prime = DhGroupData.Modp1536;
				break;
			case 14:
				prime = DhGroupData.Modp2048;
				break;
			case 15:
				prime = DhGroupData.Modp3072;
				break;
			case 16:
				prime = DhGroupData.Modp4096;
				break;
			case 17:
				prime = DhGroupData.Modp6144;
				break;
			case 18:
				prime = DhGroupData.Modp8192;
				break;
			default:
				throw ExceptionFactory.ArgumentOutOfRange("group", group, null);
		}

		DiffieHellmanParameters parameters = new DiffieHellmanParameters();
		parameters.P = (byte[])prime.Clone();
		parameters.G = (byte[])DhGroupData.Generator.Clone();
		return parameters;
	}
}
