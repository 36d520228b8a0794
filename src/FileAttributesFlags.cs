using System;

/// <summary>
/// Bit flags. All is 7, the three permission bits combined.
/// </summary>
[Flags]
public enum FileAttributesFlags : int
{
	None = 0,
	Read = 1,
	Write = 2,
	Execute = 4,
	All = 7
}
