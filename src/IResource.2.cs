/// <summary>
/// AddDependency links another resource to this one.
/// </summary>
internal interface IResource
{
	void Release();

	void AddDependency(IResource resource);
}
