/// <summary>
/// Object properties keyed by name, with one getter and one setter.
/// </summary>
internal interface IPropertyStore
{
	object GetProperty(string name);

	void SetProperty(string name, object value);
}
