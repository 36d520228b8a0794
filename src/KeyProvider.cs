/*
 * Picks a key factory for an algorithm name by trying sources in a fixed order: resolver functions
 * registered through RegisterResolver, then the key-file reader, the asymmetric provider,
 * name-based creation, managed RSA and DSA. Resolvers live in one static list that every caller
 * shares, and any object a resolver returns is wrapped by ReflectionKey.CreateLoader. The throwing
 * loaders turn a miss into an exception whose message depends on substrings of the name.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Resolves key implementations from registered resolvers, the platform or built-in providers.
/// </summary>
internal static class KeyProvider
{
	/// <summary>
	/// Adds a function that instantiates a custom key implementation.
	/// </summary>
	/// <param name="factory">A function that can instantiate an instance of a custom key.</param>
	/// <exception cref="ArgumentNullException"><paramref name="factory"/> was a null reference.</exception>
	public static void RegisterResolver(Func<string, object> factory)
	{
		// Rejected here so that a null never enters the list, where ResolveCustomKey would call
		// it.
		if (factory == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(82406));
		}

		// Duplicates are kept, so a factory registered twice is asked twice, and earlier
		// registrations win because ResolveCustomKey stops at the first non-null result.
		_configuredFactories.Add(factory);
	}

	private static object ResolveCustomKey(string algorithmName)
	{
		// Factories are called in registration order and the first non-null object wins; with no
		// factories, or with all of them returning null, the result is null. One specific name is
		// replaced by another before it is passed on, so resolvers never see the first form.
		foreach (var factory in _configuredFactories)
		{
			var instance = factory(algorithmName == StringLookup.GetString(97211) ? StringLookup.GetString(20809) : algorithmName);
			if (instance != null)
			{
				return instance;
			}
		}

		return null;
	}

	public static SeekOrigin3 ClassifyKeyName(string algorithmName)
	{
		if (algorithmName == null)
		{
			return SeekOrigin3.Begin;
		}

		if (algorithmName.StartsWith(StringLookup.GetString(97275), StringComparison.OrdinalIgnoreCase))
		{
			return SeekOrigin3.Current;
		}

		if (algorithmName.StartsWith(StringLookup.GetString(97271), StringComparison.OrdinalIgnoreCase))
		{
			return SeekOrigin3.Current;
		}

		// A non-null resolver result classifies the name as Current only while resolvers are
		// enabled; the object itself is discarded.
		if (!FeatureFlags2.CustomResolversDisabled)
		{
			object custom = ResolveCustomKey(algorithmName);
			if (custom != null)
			{
				return SeekOrigin3.Current;
			}
		}

		if (CoreUtilities.IsCompactPlatform)
		{
			return SeekOrigin3.Begin;
		}

		// Older systems stop at Begin: for example, version 5.1 has Major 5, which is below 6, so
		// AsymmetricKeyBase is never asked.
		Version version = Environment.OSVersion.Version;
		if (version.Major < 6)
		{
			return SeekOrigin3.Begin;
		}

		return AsymmetricKeyBase.ResolveProvider(algorithmName);
	}

	private static Exception CreateNotSupportedException(string algorithmName)
	{
		string suffix;
		if (!FeatureFlags2.CustomResolversDisabled)
		{
			suffix = StringLookup.GetString(82347);
		}
		else
		{
			suffix = StringLookup.GetString(82331);
		}

		// The suffix chosen above is appended to every InvalidOperationException message. The
		// substring checks run in order, so a name containing several of them gets the first
		// match's message, and a name matching none gets a NotSupportedException without the
		// suffix.
		if (algorithmName.IndexOf(StringLookup.GetString(56141), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return new InvalidOperationException(StringLookup.GetString(82554) + suffix);
		}

		if (algorithmName.IndexOf(StringLookup.GetString(42297), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return new InvalidOperationException(StringLookup.GetString(82457) + suffix);
		}

		if (algorithmName.IndexOf(StringLookup.GetString(82487), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return new InvalidOperationException(StringLookup.GetString(82477) + suffix);
		}

		if (algorithmName.IndexOf(StringLookup.GetString(82680), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return new InvalidOperationException(StringLookup.GetString(82675) + suffix);
		}

		if (algorithmName.IndexOf(StringLookup.GetString(82620), StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return new InvalidOperationException(StringLookup.GetString(82613) + suffix);
		}

		return new NotSupportedException(StringLookup.GetString(82792));
	}

	public static IKeyFactory LoadKeyOrThrow(string algorithmName)
	{
		IKeyFactory factory = LoadKeyAnySource(algorithmName);
		if (factory == null)
		{
			throw CreateNotSupportedException(algorithmName);
		}

		return factory;
	}

	public static IKeyFactory LoadKeyByFormat(string algorithmName, PrivateKeyFormat2 format)
	{
		IKeyFactory factory = null;
		// Default defers to LoadKeyOrThrow and its name-specific messages. Managed tries managed
		// RSA and then DSA, and Provider tries only the asymmetric provider. Any other format
		// value leaves factory null and throws the generic NotSupportedException.
		switch (format)
		{
			case PrivateKeyFormat2.Default:
				return LoadKeyOrThrow(algorithmName);
			case PrivateKeyFormat2.Managed:
				factory = ManagedRsa.GetKeyFactory(algorithmName) ?? DsaAlgorithm.CreateKeyFactory(algorithmName);
				break;
			case PrivateKeyFormat2.Provider:
				factory = AsymmetricKeyProvider.Create(algorithmName);
				break;
		}

		if (factory == null)
		{
			throw new NotSupportedException(StringLookup.GetString(82792));
		}

		return factory;
	}

	public static IKeyFactory LoadKeyFromSource(string algorithmName)
	{
		if (algorithmName == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(58621));
		}

		// Returns null rather than throwing when neither source knows the name.
		IKeyFactory factory = AsymmetricKeyProvider.Create(algorithmName);
		if (factory == null)
		{
			factory = ManagedRsa.GetKeyFactory(algorithmName);
		}

		return factory;
	}

	public static IKeyFactory LoadKeyFromPlatform(string algorithmName)
	{
		if (algorithmName == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(58621));
		}

		IKeyFactory factory = ManagedRsa.GetKeyFactory(algorithmName);
		if (factory == null)
		{
			factory = KeyFileReader.GetKeyFactory(algorithmName);
		}

		return factory;
	}

	public static IKeyFactory LoadKeyAnySource(string algorithmName)
	{
		if (algorithmName == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(58621));
		}

		IKeyFactory factory = null;
		// The resolvers are asked again on every call, so each load wraps a freshly returned
		// object in a new loader.
		if (!FeatureFlags2.CustomResolversDisabled)
		{
			object custom = ResolveCustomKey(algorithmName);
			if (custom != null)
			{
				factory = ReflectionKey.CreateLoader(algorithmName, custom);
			}
		}

		// Each later source is tried only while factory is still null, so the order of these
		// blocks is the precedence; LoadKeyOrThrow turns a final null into an exception.
		if (factory == null)
		{
			factory = KeyFileReader.GetKeyFactory(algorithmName);
		}

		if (factory == null)
		{
			factory = AsymmetricKeyProvider.Create(algorithmName);
		}

		if (factory == null)
		{
			factory = AlgorithmKeyFactory.CreateFromName(algorithmName);
		}

		if (factory == null)
		{
			factory = ManagedRsa.GetKeyFactory(algorithmName);
		}

		if (factory == null)
		{
			factory = DsaAlgorithm.CreateKeyFactory(algorithmName);
		}

		return factory;
	}

	private static readonly IList<Func<string, object>> _configuredFactories = new List<Func<string, object>>();
}
