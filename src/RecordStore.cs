/*
 * Keeps KeyContext objects keyed by their Context value, along with identifiers copied from the
 * configuration's CipherSuites, inside a handshake message whose body length is zero. Add throws
 * on a duplicate key, and Find returns null for a missing one. Disposing the store releases every
 * stored context and the configuration, so the store owns both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

internal class RecordStore : HandshakeMessage2
{
	[FieldOnly]
	private IDictionary<ExtensionType2, KeyContext> sharedKeyCacheMap;

	[FieldOnly]
	private Segment<UInt16> supportedNamedGroups;

	private readonly HandshakeState configuration;

	public RecordStore(HandshakeState configuration)
	{
		if (configuration == null)
			throw new ArgumentNullException(StringLookup.GetString(61423));

		this.configuration = configuration;
		// Each element must unbox to UInt16, or Cast throws while ToArray enumerates. The array is
		// a snapshot taken at construction.
		this.supportedNamedGroups = (Segment<UInt16>)((IEnumerable)Context.CipherSuites).Cast<UInt16>().ToArray();
		this.sharedKeyCacheMap = new Dictionary<ExtensionType2, KeyContext>();
	}

	public HandshakeState Context
	{
		get
		{
			CheckDisposed();
			return configuration;
		}
	}

	public Segment<UInt16> Identifiers
	{
		get
		{
			CheckDisposed();
			return supportedNamedGroups;
		}
	}

	public override bool IsEmpty
	{
		get { CheckDisposed(); return true; }
	}

	public IEnumerable<KeyContext> Records
	{
		get
		{
			CheckDisposed();
			return sharedKeyCacheMap.Values;
		}
	}

	public void Add(KeyContext keyContext)
	{
		CheckDisposed();

		if (keyContext == null)
			throw new ArgumentNullException(StringLookup.GetString(54985));

		// Dictionary.Add throws ArgumentException when a context with the same key is already
		// stored.
		this.sharedKeyCacheMap.Add(keyContext.Context, keyContext);
	}

	public KeyContext Find(ExtensionType2 key)
	{
		CheckDisposed();

		KeyContext result;
		// On a miss TryGetValue leaves result at null, which is returned.
		this.sharedKeyCacheMap.TryGetValue(key, out result);
		return result;
	}

	public bool Contains(ExtensionType2 key)
	{
		CheckDisposed();
		return this.sharedKeyCacheMap.ContainsKey(key);
	}

	public void ReleaseAll()
	{
		CheckDisposed();

		foreach (KeyContext item in this.sharedKeyCacheMap.Values)
			item.Dispose();

		// Cleared only after the loop, because changing the dictionary while enumerating its
		// values would throw.
		this.sharedKeyCacheMap.Clear();
	}

	public override string GetDescription()
	{
		CheckDisposed();
		return StringLookup.GetString(55031);
	}

	protected override Tls13Result<HandshakeContext> Accept(IStreamEntry visitor)
	{
		return visitor.ProcessMessage(this);
	}

	protected override Int32 ComputeBodyLength()
	{
		return 0;
	}

	protected override RecordType GetMessageType()
	{
		return RecordType.KeyExchangeState;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Stored contexts are released first, then the owned configuration is disposed.
			ReleaseAll();
			configuration.Dispose();
		}
	}
}
