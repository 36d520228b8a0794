/// <summary>
/// Mutable struct of an algorithm name, public data, private data and a checksum.
/// </summary>
internal struct KeyBlob
{
	public string Algorithm;

	public byte[] PublicData;

	public byte[] PrivateData;

	public byte[] Checksum;
}
