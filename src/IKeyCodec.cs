/// <summary>
/// Converts a key between a provider's raw key blob and the library's PrivateKeyInfo and
/// PublicKeyInfo, in both directions.
/// </summary>
internal interface IKeyCodec : IPrivateKeyCodec, IPublicKeyCodec
{
}
