using System.Threading.Tasks;

/// <summary>
/// Reports how many received bytes are waiting to be read.
/// </summary>
internal interface IStreamProvider
{
	Task<int> GetBufferedCountAsync();
}
