/// <summary>
/// Marks where an alert spec came from: Primary for one made locally, Secondary for one read from
/// the wire (see SpecReader). Zero is unset.
/// </summary>
internal enum AlertLevel3
{
	Primary = 1,
	Secondary = 2
}
