/// <summary>
/// Decoding tree node: Zero and One branches, or a leaf Symbol.
/// </summary>
internal sealed class HuffmanNode
{
	internal bool IsLeaf;
	internal ushort Symbol;
	internal HuffmanNode Zero;
	internal HuffmanNode One;
	
	public HuffmanNode()
	{
	}
}
