using System.Collections.Generic;

/// <summary>
/// The property bag a StreamWrapper2 hands out as its configuration; it starts empty.
/// </summary>
internal sealed class StreamState : IPropertyBag
{
	private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

	public object this[string key]
	{
		get { return m_values[key]; }
	}

	public ICollection<string> Keys
	{
		get { return m_values.Keys; }
	}

	public ICollection<object> Values
	{
		get { return m_values.Values; }
	}

	public bool ContainsKey(string key)
	{
		return m_values.ContainsKey(key);
	}

	public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
	{
		return m_values.GetEnumerator();
	}
}
