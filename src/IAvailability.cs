/// <summary>
/// One flag that says whether a managed implementation is required.
/// </summary>
internal interface IAvailability
{
	bool RequiresManaged
	{
		get;
	}
}
