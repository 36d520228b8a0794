/*
 * AlertException subtype that records the version, random and session id when a downgrade is
 * required, and reports the kind Downgrade instead of None.
 */
using System;
using System.Runtime.Serialization;

#pragma warning disable 1591

internal class DowngradeException : AlertException
{
	public const string DowngradeMessage = "TLS 1.3 - downgrade required.";

	private Segment<byte> m_random;
	private NamedGroup m_version;
	private Segment<byte> m_session_id;

	/// <summary>
	/// No alert fragments are passed, so Alert stays null. An empty random or an empty session id
	/// throws ArgumentException before any property is set.
	/// </summary>
	public DowngradeException(NamedGroup version, Segment<byte> random, Segment<byte> sessionId) : base("TLS 1.3 - downgrade required.")
	{
		if (random.IsEmpty)
			throw new ArgumentException("commonRandom");
		if (sessionId.IsEmpty)
			throw new ArgumentException("serverRandom");

		this.Version = version;
		this.SessionId = sessionId;
		this.Random = random;
	}

	protected DowngradeException(SerializationInfo info, StreamingContext context) : base(info, context)
	{
	}

	public Segment<byte> Random
	{
		get { return m_random; }
		private set { m_random = value; }
	}

	/// <summary>
	/// Lets callers tell this exception apart from the base kind None.
	/// </summary>
	public override PaddingMode2 AlertKind
	{
		get { return PaddingMode2.Downgrade; }
	}

	public NamedGroup Version
	{
		get { return m_version; }
		private set { m_version = value; }
	}

	public Segment<byte> SessionId
	{
		get { return m_session_id; }
		private set { m_session_id = value; }
	}

	/// <summary>
	/// Always Client, whatever the constructor arguments were.
	/// </summary>
	public EntryState Category
	{
		get { return EntryState.Client; }
	}
}
