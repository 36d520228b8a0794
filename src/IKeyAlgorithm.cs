/// <summary>
/// Read-only description of a key: its name, algorithm id and size.
/// </summary>
internal interface IKeyAlgorithm
{
	string Name
	{
		get;
	}

	Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId AlgorithmId
	{
		get;
	}

	int KeySize
	{
		get;
	}
}
