using System;

/// <summary>
/// The exception that is thrown when an item is in an invalid state.
/// </summary>
internal class ItemStateException : InvalidOperationException
{
	/// <summary>
	/// Derives from InvalidOperationException, so existing catches for that type also catch it.
	/// </summary>
	public ItemStateException(string message)
		: base(message)
	{
	}
}
