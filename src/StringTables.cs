using System.Collections.Generic;

/// <summary>
/// Lookup tables built on first use and kept for the life of the process.
/// </summary>
internal static class StringTables
{
	/// <summary>
	/// Key exchange method names to the index of the exchange that serves them.
	/// </summary>
	internal static Dictionary<string, int> KeyExchangeIndex;
}
