/*
 * Holds key-exchange configuration built one of two ways: from a key store, or from a non-empty
 * list of algorithm names. HasAlgorithms is true only after the list constructor. A null argument
 * to either constructor, or an empty list, is rejected.
 */
using System;

internal class KeyExchangeSettings
{
	private ISshKeyStore session;

	private bool hasAlgorithms;

	private string[] algorithms;

	public ISshKeyStore Session
	{
		get
		{
			return session;
		}
		private set
		{
			session = value;
		}
	}

	public bool HasAlgorithms
	{
		get
		{
			return hasAlgorithms;
		}
		private set
		{
			hasAlgorithms = value;
		}
	}

	public string[] Algorithms
	{
		get
		{
			return algorithms;
		}
		private set
		{
			algorithms = value;
		}
	}

	public KeyExchangeSettings(ISshKeyStore keyStore)
	{
		if (keyStore == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(118047));
		}
		Session = keyStore;
	}

	public KeyExchangeSettings(string[] algorithmNames)
	{
		if (algorithmNames == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(117197));
		}
		if (algorithmNames.Length == 0)
		{
			throw new ArgumentException(StringLookup.GetString(117229));
		}
		algorithms = algorithmNames;
		hasAlgorithms = true;
	}
}
