/// <summary>
/// Creates keys of an asymmetric algorithm resolved by its name.
/// </summary>
internal class AsymmetricKeyProvider : IKeyFactory
{
	/// <summary>
	/// Set once by the constructor. Each of the three key methods asks it for an instance, then
	/// loads or exports key data on that instance before returning it.
	/// </summary>
	readonly PublicKeyAlgorithm algorithm; // FIELD STORAGE

	private AsymmetricKeyProvider(PublicKeyAlgorithm factory)
	{
		algorithm = factory;
	}

	/// <summary>
	/// Returns null instead of throwing when either lookup of the name fails, so a non-null factory
	/// always wraps a resolved algorithm.
	/// </summary>
	public static IKeyFactory Create(string name)
	{
		if (AsymmetricKeyBase.ResolveProvider(name) == default(SeekOrigin3))
			return null;

		var provider = PublicKeyAlgorithm.GetByName(name);
		if (provider == null)
			return null;

		return new AsymmetricKeyProvider(provider);
	}

	IKeyAlgorithm IKeyFactory.CreatePrivateKey(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo key)
	{
		// delegates
		var skey = algorithm.CreateInstance();
		skey.LoadPrivateKey(key);
		return skey;
	}

	IKeyAlgorithm IKeyFactory.CreatePublicKey(Rebex.Security.Cryptography.Pkcs.PublicKeyInfo key)
	{
		// delegates
		var skey = algorithm.CreateInstance();
		skey.ImportKey(key);
		return skey;
	}

	IKeyAlgorithm IKeyFactory.CreateNewKey()
	{
		// delegates
		var skey = algorithm.CreateInstance();
		skey.ExportPublicKey();
		return skey;
	}
}
