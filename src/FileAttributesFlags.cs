using System;

/// <summary>
/// Sign-in methods a server allows, as bit flags. Password also covers keyboard-interactive.
/// </summary>
[Flags]
public enum FileAttributesFlags : int
{
	None = 0,
	Password = 1,
	PublicKey = 2
}
