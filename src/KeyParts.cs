using System.Runtime.CompilerServices;

/// <summary>
/// Pairs a public key blob with its private section. The arrays are not copied, so copies of the
/// struct share them.
/// </summary>
internal struct KeyParts
{
// Fields
public byte[] PublicKey;
public byte[] PrivateData;

// Methods
public KeyParts(byte[] publicKey, byte[] privateData)
{
this.PublicKey = publicKey;
this.PrivateData = privateData;
}
}
