using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// An EC private key structure (RFC 5915): a sequence of version 1, the private value as an octet
/// string, the curve identifier under [0] and the public point as a bit string under [1]; the
/// last two are optional.
/// </summary>
internal class AlgorithmInfo : IAsn1Node
{
	private const int ContextTag = 65536;

	private IntegerValue _version = new IntegerValue();
	private OctetStringValue _privateKey = new OctetStringValue();
	private Asn1Oid _parameters;
	private BitStringNode _publicKey;
	private bool _complete;

	public AlgorithmInfo()
	{
	}

	/// <summary>
	/// The point and the curve may be null; they are then left out of the encoding.
	/// </summary>
	public AlgorithmInfo(byte[] privateKey, byte[] publicPoint, ObjectIdentifier curve)
	{
		this._version = new IntegerValue(1);
		this._privateKey = new OctetStringValue(privateKey);
		if (curve != null)
			this._parameters = new Asn1Oid(curve.Value);
		if (publicPoint != null)
			this._publicKey = new BitStringNode(publicPoint, 0);
		this._complete = true;
	}

	/// <summary>
	/// The private value.
	/// </summary>
	public OctetStringValue PrivateKey
	{
		get { return this._privateKey; }
	}

	/// <summary>
	/// The public point, or an empty bit string when the structure carries none.
	/// </summary>
	public BitStringNode PublicKey
	{
		get { return this._publicKey ?? new BitStringNode(new byte[0], 0); }
	}

	/// <summary>
	/// The curve identifier, or null when the structure carries none.
	/// </summary>
	public ObjectIdentifier Curve
	{
		get { return this._parameters == null ? null : this._parameters.Oid; }
	}

	/// <summary>
	/// Builds the structure for a raw private value on the named curve, without a public point.
	/// </summary>
	public static AlgorithmInfo CreateFromRawPrivateKey(byte[] privateKey, string curve)
	{
		return new AlgorithmInfo(privateKey, null, GetCurveOid(curve));
	}

	/// <summary>
	/// Encodes a raw private value on the curve of the named algorithm.
	/// </summary>
	public static byte[] EncodeEcPrivateKey(byte[] privateKey, string algorithmName)
	{
		return DerWriter.Encode(CreateFromRawPrivateKey(privateKey, algorithmName));
	}

	/// <summary>
	/// Takes an encoded structure, checks that a curve it names is the curve of the named
	/// algorithm and encodes it again without the curve, which the key's algorithm identifier
	/// carries instead.
	/// </summary>
	public static byte[] UnwrapPrivateKey(byte[] encoded, string algorithmName)
	{
		AlgorithmInfo info = new AlgorithmInfo();
		Asn1DecodingStream.Decode(info, encoded);
		ObjectIdentifier expected = GetCurveOid(algorithmName);
		ObjectIdentifier curve = info.Curve;
		if (curve != null && curve.Value != expected.Value)
			throw new CryptographicException();
		info._parameters = null;
		return DerWriter.Encode(info);
	}

	private static ObjectIdentifier GetCurveOid(string name)
	{
		string oid = AlgorithmNames.GetCurveOid(name);
		if (oid == null)
			throw new CryptographicException();
		return new ObjectIdentifier(oid);
	}

	void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int index)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int index)
	{
		switch (index)
		{
			case 0:
				return this._version;
			case 1:
				this._complete = true;
				return this._privateKey;
			case ContextTag:
				this._parameters = new Asn1Oid();
				return new TaggedNode(this._parameters, 0);
			case ContextTag + 1:
				this._publicKey = new BitStringNode();
				return new TaggedNode(this._publicKey, 1);
			default:
				return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Close2()
	{
		if (!this._complete)
			throw new CryptographicException();
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		int count = 2 + (this._parameters != null ? 1 : 0) + (this._publicKey != null ? 1 : 0);
		IAsn1Node[] items = new IAsn1Node[count];
		int i = 0;
		items[i++] = this._version;
		items[i++] = this._privateKey;
		if (this._parameters != null)
			items[i++] = new TaggedNode(this._parameters, 0);
		if (this._publicKey != null)
			items[i++] = new TaggedNode(this._publicKey, 1);
		writer.WriteSequenceItems(items);
	}
}
