/// <summary>
/// Pairs the literal/length tree root with the distance tree root.
/// </summary>
internal sealed class HuffmanTrees
{
	internal HuffmanNode Literals;
	internal HuffmanNode Distances;
	
	public HuffmanTrees()
	{
	}
}
