/// <summary>
/// A region within some buffer, given as a start Offset and a Length.
/// </summary>
internal struct PacketLocation
{
	public int Offset;

	public int Length;
}
