/*
 * Describes a key algorithm by size, names and an optional codec, and hands out shared instances
 * from a concurrent cache keyed by a string built from names and bit count. Factory methods fix
 * the names and codec for the RSA, DSA and EC cases, while CreateNamed and CreateWithCodec take
 * them from the caller. Lookup runs a string through two prefix handlers, which parse a KeySize
 * and pass it to ForPrivateKey or ForKeySize. Name and Variant fall back to BaseName and Algorithm
 * when no separate value was set.
 */
using System;
using System.Collections.Concurrent;
using System.Text;

// Represents a key algorithm together with its key size and codec.
// IMMUTABLE
internal class KeyAlgorithm2
{
	/// <summary>
	/// Instances are shared per cache key, so two lookups with the same names and bit count return
	/// the same object, unless CreateWithCodec asks for another codec.
	/// </summary>
	static readonly ConcurrentDictionary<string, KeyAlgorithm2> cache = new ConcurrentDictionary<string, KeyAlgorithm2>();

	static NameResolver<KeyAlgorithm2> resolver; // PROPERTY STORAGE

	/// <summary>
	/// Both stay null unless GetOrCreateNamed sets them, and only then do the Name and Variant
	/// getters stop falling back.
	/// </summary>
	string name; // FIELD STORAGE
	string variant; // FIELD STORAGE
	KeySize size; // PROPERTY STORAGE
	string algorithm; // PROPERTY STORAGE
	string baseName; // PROPERTY STORAGE
	IKeyCodec codec; // PROPERTY STORAGE

	static KeyAlgorithm2()
	{
		InitializeResolver();
	}

	static void InitializeResolver()
	{
		resolver = ResolverFactory.CreateResolver<KeyAlgorithm2>(new Func<string, Func<string, KeyAlgorithm2>>[]
		{
			ResolveFirstPrefix,
			ResolveSecondPrefix
		});
	}

	public KeySize Size // PROPERTY
	{
		get { return size; }
		private set { size = value; }
	}

	public string Algorithm // PROPERTY
	{
		get { return algorithm; }
		private set { algorithm = value; }
	}

	public string BaseName // PROPERTY
	{
		get { return baseName; }
		private set { baseName = value; }
	}

	public string Name
	{
		get { return name ?? BaseName; }
		private set { name = value; }
	}

	public string Variant
	{
		get { return variant ?? Algorithm; }
		private set { variant = value; }
	}

	public IKeyCodec Codec // PROPERTY
	{
		get { return codec; }
		private set { codec = value; }
	}

	public bool HasCodec // PROPERTY
	{
		get { return Codec != null; }
	}

	/// <summary>
	/// A null key size throws, null names become empty strings, and a null codec is allowed.
	/// </summary>
	private KeyAlgorithm2(KeySize keySize, string algorithmName, string keyAlgorithmName, IKeyCodec cryptoProvider)
	{
		if (keySize == null)
			throw new ArgumentNullException("keySize");

		Size = keySize;
		Algorithm = keyAlgorithmName ?? string.Empty;
		BaseName = algorithmName ?? string.Empty;
		Codec = cryptoProvider;
	}

	public override string ToString()
	{
		return string.Format("KeySize={0}, AlgorithmName={1}, HashName={2}, KeyAlgorithmName={3}, KeyHashName={4}", Size, Algorithm, BaseName, Name, Variant);
	}

	public static KeyAlgorithm2 ForKeyPair(KeySpec hash, KeySize keySize)
	{
		return GetOrCreate("RSA", "RSA", keySize, new KeyPairCodec(hash, keySize), hash.Name);
	}

	public static KeyAlgorithm2 ForPrivateKey(KeySize keySize)
	{
		return GetOrCreateNamed("SHA1", "DSA", "SHA1", "DSA", keySize, KeyFormatProviders.PrimaryKeyFormatter);
	}

	public static KeyAlgorithm2 ForKeySize(KeySize keySize)
	{
		// Sizes up to 1024 bits take AlternateKeyFormatter and larger ones take
		// FallbackKeyFormatter, so 1024 and 2048 get different codecs. The comparison uses
		// KeySize's operator on Bits.
		var ksd = keySize <= KeySize.Size1024 ? KeyFormatProviders.AlternateKeyFormatter : KeyFormatProviders.FallbackKeyFormatter;
		return GetOrCreate("EC", "ECDSA", keySize, ksd, null);
	}

	public static KeyAlgorithm2 CreateNamed(KeySize keySize, string algorithmName, string keyAlgorithmName)
	{
		return CreateWithCodec(keySize, algorithmName, keyAlgorithmName, null);
	}

	/// <summary>
	/// The cache key leaves out the codec, so an instance cached with another codec is not
	/// returned; a new one holding the requested codec is.
	/// </summary>
	public static KeyAlgorithm2 CreateWithCodec(KeySize keySize, string algorithmName, string keyAlgorithmName, IKeyCodec cryptoProvider)
	{
		KeyAlgorithm2 key = GetOrCreate(algorithmName, keyAlgorithmName, keySize, cryptoProvider, null);
		// Example: after ForKeySize has cached an EC entry, CreateNamed with the same names and
		// size builds the same cache key. It finds that entry holding a codec instead of null, so
		// it returns a fresh uncached instance.
		return key.Codec == cryptoProvider ? key : new KeyAlgorithm2(keySize, algorithmName, keyAlgorithmName, cryptoProvider);
	}

	public static KeyAlgorithm2 Lookup(string algorithm)
	{
		var func = resolver.Resolve(algorithm);
		return func(algorithm);
	}

	static KeyAlgorithm2 ParseForPrivateKey(string algorithm)
	{
		var size = KeySize.Parse(algorithm);
		if (size != null)
			return ForPrivateKey(size);

		return null;
	}

	static KeyAlgorithm2 ParseForKeySize(string algorithm)
	{
		var size = KeySize.Parse(algorithm);
		if (size != null)
			return ForKeySize(size);

		return null;
	}

	static KeyAlgorithm2 GetOrCreate(string algorithmName, string keyAlgorithmName, KeySize keySize, IKeyCodec cryptoProvider, string algorithmNameForKeyIndex)
	{
		KeyAlgorithm2 newKey;
		// TryGetValue runs first so that a hit builds no instance. GetOrAdd then keeps whichever
		// instance another thread stored first, so every caller with this key gets the same
		// object.
		var keyIndex = BuildCacheKey(algorithmName, keyAlgorithmName, keySize.Bits, algorithmNameForKeyIndex);
		if (!cache.TryGetValue(keyIndex, out newKey))
		{
			newKey = new KeyAlgorithm2(keySize, algorithmName, keyAlgorithmName, cryptoProvider);
			newKey = cache.GetOrAdd(keyIndex, newKey);
		}

		return newKey;
	}

	static KeyAlgorithm2 GetOrCreateNamed(string algorithmName, string keyAlgorithmName, string hashAlgorithmName, string keyHashAlgorithmName, KeySize keySize, IKeyCodec cryptoProvider)
	{
		KeyAlgorithm2 newKey;
		// The key order differs from the parameter order; ForPrivateKey builds it from SHA1, DSA,
		// DSA, SHA1 and the bit count.
		var keyIndex = BuildCacheKey(algorithmName, keyAlgorithmName, keyHashAlgorithmName, hashAlgorithmName, keySize.Bits);
		if (!cache.TryGetValue(keyIndex, out newKey))
		{
			newKey = new KeyAlgorithm2(keySize, algorithmName, keyAlgorithmName, cryptoProvider)
			{
				Name = hashAlgorithmName,
				Variant = keyHashAlgorithmName
			};

			newKey = cache.GetOrAdd(keyIndex, newKey);
		}

		return newKey;
	}

	/// <summary>
	/// Null parts are skipped, so a null extra name in GetOrCreate adds nothing to the key.
	/// </summary>
	static string BuildCacheKey(params object[] args)
	{
		var builder = new StringBuilder();
		foreach (var val in args)
		{
			if (val != null)
				StringBuilderExtensions.AppendValue(builder, val);
		}

		return builder.ToString();
	}

	static Func<string, KeyAlgorithm2> ResolveFirstPrefix(string name)
	{
		// A null result means this handler does not apply to the name.
		if (!StringPredicates.PrefixOnePredicate(name))
			return null;

		return ParseForPrivateKey;
	}

	static Func<string, KeyAlgorithm2> ResolveSecondPrefix(string name)
	{
		if (!StringPredicates.PrefixTwoPredicate(name))
			return null;

		return ParseForKeySize;
	}
}
