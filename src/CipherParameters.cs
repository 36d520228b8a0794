/// <summary>
/// Holds a salt size and a block size, both 16 after construction; Default is one shared instance,
/// so changing its setters changes it for every caller.
/// </summary>
internal class CipherParameters
{
	private static readonly CipherParameters defaultParameters = new CipherParameters();

	private int blockSize;

	private int saltSize;

	public int BlockSize
	{
		get
		{
			return blockSize;
		}
		set
		{
			blockSize = value;
		}
	}

	public int SaltSize
	{
		get
		{
			return saltSize;
		}
		set
		{
			saltSize = value;
		}
	}

	public static CipherParameters Default
	{
		get
		{
			return defaultParameters;
		}
	}

	public CipherParameters()
	{
		SaltSize = 16;
		BlockSize = 16;
	}
}
