/*
 * Shared, stateless provider whose GetBufferedCountAsync always completes with zero. Instance
 * returns the single static object.
 */
using System.Threading.Tasks;

#pragma warning disable 1591

internal class ZeroReadStream : IStreamProvider
{
	public static ZeroReadStream Instance
	{
		get { return s_instance; }
	}

	public Task<int> GetBufferedCountAsync()
	{
		return TaskExtensions2.ToTask(0);
	}

	private static readonly ZeroReadStream s_instance = new ZeroReadStream();
}
