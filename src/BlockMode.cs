/// <summary>
/// Ecb is 0, so it is the default value of an unset field.
/// </summary>
internal enum BlockMode
{
	Ecb,
	Cbc,
	Ctr
}
