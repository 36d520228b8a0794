/*
 * Acts as the server side of an SSH transport and takes its algorithms, host keys and client
 * handling from an ISshClientFactory. The base transport calls the overrides to build the key
 * exchange manager, the per-algorithm server key exchange and the user authentication handler.
 * CreateKeyProvider accepts a single named service. UserName is handed to the authenticator as its
 * banner, and RetryCount is a plain stored value.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

internal class SshSession : SshTransport
{
	private readonly ISshClientFactory clientFactory;

	private int retryCount;

	private string userName;

	public int RetryCount
	{
		get
		{
			return retryCount;
		}
		set
		{
			retryCount = value;
		}
	}

	public string UserName
	{
		get
		{
			return userName;
		}
		set
		{
			userName = value;
		}
	}

	internal SshSession(Socket socket, Type logType, int id, int options, ISshClientFactory factory)
		: base(socket, logType, id, options, RequestKind.Server)
	{
		// The base constructor has already received socket by the time this check runs.
		if (socket == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(26998));
		}
		if (factory == null)
		{
			throw new ArgumentNullException(StringLookup.GetString(118047));
		}
		clientFactory = factory;
	}

	internal override KeyExchangeManager CreateKeyExchange()
	{
		return new KeyExchangeManager(clientFactory.GetAlgorithmRegistry(), this, RequestKind.Server);
	}

	internal override KeyExchangeBase CreateServerIdentity(string algorithmName, string hostKeyAlgorithm)
	{
		IAlgorithmRegistry registry = clientFactory.GetAlgorithmRegistry();
		IKeyMaterial keyMaterial = registry.GetHostKey(hostKeyAlgorithm);
		// If there is no host key for the negotiated host key algorithm, the session ends with
		// ByApplication and IsTransient false.
		if (keyMaterial == null)
		{
			throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(122307));
		}
		// A null name skips the lookup, because Dictionary.TryGetValue throws on a null key, and
		// falls through to return null.
		if (algorithmName != null)
		{
			// The name-to-index table is built on first use and cached in
			// StringTables.KeyExchangeIndex for later calls.
			Dictionary<string, int> dictionary = StringTables.KeyExchangeIndex;
			if (dictionary == null)
			{
				dictionary = new Dictionary<string, int>(14);
				dictionary.Add(StringLookup.GetString(20610), 0);
				dictionary.Add(StringLookup.GetString(20655), 1);
				dictionary.Add(StringLookup.GetString(20828), 2);
				dictionary.Add(StringLookup.GetString(20809), 3);
				dictionary.Add(StringLookup.GetString(20855), 4);
				dictionary.Add(StringLookup.GetString(20711), 5);
				dictionary.Add(StringLookup.GetString(20682), 6);
				dictionary.Add(StringLookup.GetString(22423), 7);
				dictionary.Add(StringLookup.GetString(22432), 8);
				dictionary.Add(StringLookup.GetString(22460), 9);
				dictionary.Add(StringLookup.GetString(20546), 10);
				dictionary.Add(StringLookup.GetString(20580), 11);
				dictionary.Add(StringLookup.GetString(20486), 12);
				dictionary.Add(StringLookup.GetString(20520), 13);
				StringTables.KeyExchangeIndex = dictionary;
			}
			if (dictionary.TryGetValue(algorithmName, out var value))
			{
				// Indexes 0 to 4 build a KeyAgreementExchange with a name and bit size, and 3 and
				// 4 get the same pair. Indexes 5 and 6 use the DiffieHellmanKeyExchange
				// constructor without a number, and 7 to 13 pass the number shown. For example,
				// index 1 gives size 384, and index 9 passes 14, just like index 8.
				return value switch
				{
					0 => new KeyAgreementExchange(this, registry, keyMaterial, StringLookup.GetString(20762), 256), 
					1 => new KeyAgreementExchange(this, registry, keyMaterial, StringLookup.GetString(20742), 384), 
					2 => new KeyAgreementExchange(this, registry, keyMaterial, StringLookup.GetString(20793), 521), 
					3 => new KeyAgreementExchange(this, registry, keyMaterial, StringLookup.GetString(20780), 256), 
					4 => new KeyAgreementExchange(this, registry, keyMaterial, StringLookup.GetString(20780), 256), 
					5 => new DiffieHellmanKeyExchange(this, registry, keyMaterial), 
					6 => new DiffieHellmanKeyExchange(this, registry, keyMaterial), 
					7 => new DiffieHellmanKeyExchange(this, registry, keyMaterial, 2), 
					8 => new DiffieHellmanKeyExchange(this, registry, keyMaterial, 14), 
					9 => new DiffieHellmanKeyExchange(this, registry, keyMaterial, 14), 
					10 => new DiffieHellmanKeyExchange(this, registry, keyMaterial, 15), 
					11 => new DiffieHellmanKeyExchange(this, registry, keyMaterial, 16), 
					12 => new DiffieHellmanKeyExchange(this, registry, keyMaterial, 17), 
					13 => new DiffieHellmanKeyExchange(this, registry, keyMaterial, 18), 
					_ => null, 
				};
			}
		}
		// Algorithm names missing from the table also yield null.
		return null;
	}

	internal override PacketHandler CreateAuthenticator()
	{
		UserAuthRequestHandler handler = new UserAuthRequestHandler(this, clientFactory, null);
		// UserName, which may be null, becomes the handler's banner.
		handler.SetBanner(userName);
		return handler;
	}

	internal ChannelHost CreateKeyProvider(string serviceName, ISshKeyStore keyStore)
	{
		// The comparison is ordinal and case-sensitive. Any other service ends the session with
		// ServiceNotAvailable and IsTransient true.
		if (serviceName != StringLookup.GetString(15623))
		{
			throw new ProtocolException(true, SshDisconnectReason.ServiceNotAvailable, StringLookup.GetString(122349));
		}
		return new ChannelPacketHandler(keyStore);
	}
}
