using System;

/// <summary>
/// Call HashCore2 once or more, then HashFinal2. Reset starts a new hash on the same instance.
/// </summary>
internal interface IHashAlgorithm : IDisposable
{
	int HashSize
	{
		get;
	}

	void HashCore2(byte[] buffer, int offset, int count);

	byte[] HashFinal2();

	void Reset();
}
