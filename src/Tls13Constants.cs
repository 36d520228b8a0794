/*
 * Gathers fixed TLS 1.3 values in one static class: error texts, 32-byte length constants,
 * key-schedule label strings, precomputed byte arrays and one shared ProtocolLabel per label. The
 * static constructor builds every array and label object once. It uses SHA-256 for the salt and
 * for the HelloRetryRequest random, and it reads label text from StringLookup. The properties only
 * return those stored objects, so every caller shares the same instances and nothing is computed
 * on access.
 */
using System.Text;
using Rebex.Security.Cryptography;

/// <summary>
/// Constants of the TLS 1.3 protocol.
/// </summary>
internal static class Tls13Constants
{
	public const string UninitializedExtensionMessage = "Invalid (uninitialized) extension.";
	public const string KeyChangeSpanMessage = "Handshake messages MUST NOT span key changes.";
	/// <summary>
	/// 32 bytes is the SHA-256 digest size, and SHA-256 is the hash the static constructor uses for
	/// EmptyHashSalt and HelloRetryRequestRandom.
	/// </summary>
	public const int HashLength = 32;
	public const int SecretLength = 32;
	public const byte ZeroByte = 0;
	public const string HelloRetryRequestName = "HelloRetryRequest";
	/// <summary>
	/// TLS 1.3 puts this prefix in front of each key-schedule label; the label strings below are
	/// stored without it.
	/// </summary>
	public const string LabelPrefix = "tls13 ";
	public const string ClientEarlyTrafficLabel = "c e traffic";
	public const string ClientHandshakeTrafficLabel = "c hs traffic";
	public const string ServerHandshakeTrafficLabel = "s hs traffic";
	public const string ClientApplicationTrafficLabel = "c ap traffic";
	public const string ServerApplicationTrafficLabel = "s ap traffic";
	public const string TrafficUpdateLabel = "traffic upd";
	public const string DerivedLabel = "derived";
	public const string KeyLabel = "key";
	public const string IvLabel = "iv";
	public const string FinishedLabel = "finished";
	public const string ResumptionBinderLabel = "res binder";
	public const string ResumptionMasterLabel = "res master";
	public const string ResumptionLabel = "resumption";

	/// <summary>
	/// Both markers are eight bytes long and differ only in their final byte, so a comparison must
	/// cover all eight bytes to tell them apart.
	/// </summary>
	public static readonly byte[] DowngradeMarkerTls12;
	public static readonly byte[] DowngradeMarkerTls11;
	/// <summary>
	/// The static constructor fills this once with a 32-byte SHA-256 digest.
	/// </summary>
	public static byte[] EmptyHashSalt;
	public static readonly byte[] HelloRetryRequestRandom;

	/// <summary>
	/// Assigned only in the static constructor and exposed read-only through the matching
	/// properties below.
	/// </summary>
	[FieldOnly]
	private static ProtocolLabel clientEarlyTraffic;
	[FieldOnly]
	private static ProtocolLabel clientHandshakeTraffic;
	[FieldOnly]
	private static ProtocolLabel serverHandshakeTraffic;
	[FieldOnly]
	private static ProtocolLabel clientApplicationTraffic;
	[FieldOnly]
	private static ProtocolLabel serverApplicationTraffic;
	[FieldOnly]
	private static ProtocolLabel trafficUpdate;
	[FieldOnly]
	private static ProtocolLabel derived;
	[FieldOnly]
	private static ProtocolLabel key;
	[FieldOnly]
	private static ProtocolLabel iv;
	[FieldOnly]
	private static ProtocolLabel finished;
	[FieldOnly]
	private static ProtocolLabel resumptionBinder;
	[FieldOnly]
	private static ProtocolLabel resumptionMaster;
	[FieldOnly]
	private static ProtocolLabel resumption;

	/// <summary>
	/// Returns the shared instance; no new ProtocolLabel is built per call.
	/// </summary>
	public static ProtocolLabel ClientEarlyTraffic
	{
		get { return clientEarlyTraffic; }
	}

	public static ProtocolLabel ClientHandshakeTraffic
	{
		get { return clientHandshakeTraffic; }
	}

	public static ProtocolLabel ServerHandshakeTraffic
	{
		get { return serverHandshakeTraffic; }
	}

	public static ProtocolLabel ClientApplicationTraffic
	{
		get { return clientApplicationTraffic; }
	}

	public static ProtocolLabel ServerApplicationTraffic
	{
		get { return serverApplicationTraffic; }
	}

	public static ProtocolLabel TrafficUpdate
	{
		get { return trafficUpdate; }
	}

	public static ProtocolLabel Derived
	{
		get { return derived; }
	}

	public static ProtocolLabel Key
	{
		get { return key; }
	}

	public static ProtocolLabel Iv
	{
		get { return iv; }
	}

	public static ProtocolLabel Finished
	{
		get { return finished; }
	}

	public static ProtocolLabel ResumptionBinder
	{
		get { return resumptionBinder; }
	}

	public static ProtocolLabel ResumptionMaster
	{
		get { return resumptionMaster; }
	}

	public static ProtocolLabel Resumption
	{
		get { return resumption; }
	}

	/// <summary>
	/// C# runs this once before any static member is first used, so no property or array here is
	/// seen unset.
	/// </summary>
	static Tls13Constants()
	{
		DowngradeMarkerTls12 = new byte[] { 68, 79, 87, 78, 71, 82, 68, 1 };
		DowngradeMarkerTls11 = new byte[] { 68, 79, 87, 78, 71, 82, 68, 0 };
		EmptyHashSalt = HashComputer2.ComputeHash(HashingAlgorithmId.SHA256, Encoding.ASCII.GetBytes(StringLookup.GetString(54609)));
		// A HelloRetryRequest carries SHA-256 of HelloRetryRequestName as its random (RFC 8446 4.1.3).
		HelloRetryRequestRandom = HashComputer2.ComputeHash(HashingAlgorithmId.SHA256, Encoding.ASCII.GetBytes(HelloRetryRequestName));

		// The labels are built from StringLookup entries, not from the string constants above, so
		// changing a constant does not change these objects.
		clientEarlyTraffic = new ProtocolLabel(StringLookup.GetString(54655));
		clientHandshakeTraffic = new ProtocolLabel(StringLookup.GetString(54637));
		serverHandshakeTraffic = new ProtocolLabel(StringLookup.GetString(54554));
		clientApplicationTraffic = new ProtocolLabel(StringLookup.GetString(54535));
		serverApplicationTraffic = new ProtocolLabel(StringLookup.GetString(54580));
		trafficUpdate = new ProtocolLabel(StringLookup.GetString(54561));
		derived = new ProtocolLabel(StringLookup.GetString(54735));
		key = new ProtocolLabel(StringLookup.GetString(54721));
		iv = new ProtocolLabel(StringLookup.GetString(54775));
		finished = new ProtocolLabel(StringLookup.GetString(54766));
		resumptionBinder = new ProtocolLabel(StringLookup.GetString(54687));
		resumptionMaster = new ProtocolLabel(StringLookup.GetString(54670));
		resumption = new ProtocolLabel(StringLookup.GetString(54717));
	}
}
