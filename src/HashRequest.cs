using Rebex.Security.Cryptography;

/// <summary>
/// Data, Payload and Offset are plain fields, not used by the key derivation shown, which reads
/// only the properties below.
/// </summary>
public class HashRequest {internal byte [] Data, Payload;
internal int Offset;

	/// <summary>
	/// Gets or sets the algorithm name.
	/// </summary>
	public string AlgorithmName {
		get { return algorithmName; }
		set { algorithmName = value; }
	}
	string algorithmName;

	/// <summary>
	/// Gets or sets the hashing algorithm.
	/// </summary>
	public HashingAlgorithmId Algorithm {
		get { return algorithm; }
		set { algorithm = value; }
	}
	HashingAlgorithmId algorithm;

	/// <summary>
	/// Gets or sets the key.
	/// </summary>
	public byte[] Key {
		get { return key; }
		set { key = value; }
	}
	byte[] key;

	/// <summary>
	/// Gets or sets the suffix.
	/// </summary>
	public byte[] Suffix {
		get { return suffix; }
		set { suffix = value; }
	}
	byte[] suffix;

	/// <summary>
	/// Gets or sets the prefix.
	/// </summary>
	public byte[] Prefix {
		get { return prefix; }
		set { prefix = value; }
	}
	byte[] prefix;
}
