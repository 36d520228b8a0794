using System;

/// <summary>
/// Creates the key exchange for a named group.
/// </summary>
internal interface INamedGroupProvider : IDisposable
{
	IKeyExchange Create(ExtensionType2 group, DiffieHellmanHelper helper);
}
