using System;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// RSASSA-PSS parameters (RFC 4055): hash algorithm [0] (default SHA-1), mask generation
/// algorithm [1] (default MGF1 with SHA-1), salt length [2] (default 20) and trailer field [3]
/// (default 1). Absent fields keep their defaults.
/// </summary>
internal class PssParametersNode : IAsn1Node
{
	private const int DefaultSaltLength = 20;

	private AlgorithmIdentifier _hashAlgorithm;
	private AlgorithmIdentifier _maskGenAlgorithm;
	private IntegerValue _saltLength;
	private IntegerValue _trailerField;

	public PssParametersNode()
	{
	}

	/// <summary>
	/// Parameters for signing with the given spec: its hash for both the message and MGF1, and
	/// its output length as the salt length.
	/// </summary>
	public PssParametersNode(SignatureSpec spec)
	{
		HashingAlgorithmId hash = AlgorithmNames.ToHashAlgorithmId(spec.SignatureHash);
		_hashAlgorithm = AlgorithmIdentifier.ForHashAlgorithm(hash);
		_maskGenAlgorithm = new AlgorithmIdentifier(new ObjectIdentifier(ObjectIdentifiers.Mgf1), DerWriter.Encode(AlgorithmIdentifier.ForHashAlgorithm(hash)));
		_saltLength = new IntegerValue(spec.OutputLength);
	}

	public SignatureParameters ToSignatureParameters()
	{
		SignatureParameters parameters = new SignatureParameters();
		parameters.PaddingScheme = SignaturePaddingScheme.Pss;
		parameters.HashAlgorithm = _hashAlgorithm != null ? _hashAlgorithm.GetHashAlgorithmId(true) : HashingAlgorithmId.SHA1;
		parameters.SaltLength = _saltLength != null ? _saltLength.ToInt32() : DefaultSaltLength;
		return parameters;
	}

	void IAsn1Node.WriteTag(Asn1Type type, bool constructed, int tag)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool constructed, int tag)
	{
		// 65536 plus the tag number marks the context-tagged fields [0] to [3].
		switch (tag)
		{
			case 65536:
				_hashAlgorithm = new AlgorithmIdentifier();
				return new TaggedNode(_hashAlgorithm, 0);
			case 65537:
				_maskGenAlgorithm = new AlgorithmIdentifier();
				return new TaggedNode(_maskGenAlgorithm, 1);
			case 65538:
				_saltLength = new IntegerValue();
				return new TaggedNode(_saltLength, 2);
			case 65539:
				_trailerField = new IntegerValue();
				return new TaggedNode(_trailerField, 3);
			default:
				return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] data, int offset, int size)
	{
	}

	void IAsn1Node.Close2()
	{
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		System.Collections.ArrayList items = new System.Collections.ArrayList();
		if (_hashAlgorithm != null)
			items.Add(new TaggedNode(_hashAlgorithm, 0));
		if (_maskGenAlgorithm != null)
			items.Add(new TaggedNode(_maskGenAlgorithm, 1));
		if (_saltLength != null)
			items.Add(new TaggedNode(_saltLength, 2));
		if (_trailerField != null)
			items.Add(new TaggedNode(_trailerField, 3));
		writer.WriteConstructed(Asn1Type.Sequence, items);
	}
}
