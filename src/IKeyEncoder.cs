using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Signs data under the algorithm named by the SignatureAlgorithm property.
/// </summary>
internal interface IKeyEncoder
{
	Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier SignatureAlgorithm
	{
		get;
	}

	byte[] Sign(byte[] data);
}
