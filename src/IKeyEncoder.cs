using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Signs data under the algorithm named by the Algorithm property.
/// </summary>
internal interface IKeyEncoder
{
	Rebex.Security.Cryptography.Pkcs.AlgorithmIdentifier Algorithm
	{
		get;
	}

	byte[] Sign(byte[] data);
}
