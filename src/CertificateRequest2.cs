using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Certificates;

internal class CertificateRequest2 : IAsn1Node
{
	/// <summary>
	/// The encoded request info covered by the signature.
	/// </summary>
	private ContentNode rawContents;

	/// <summary>
	/// The X.509 algorithm identifier of this request.
	/// </summary>
	private AlgorithmIdentifier algorithmIdentifier;

	/// <summary>
	/// The signature data applied to this request.
	/// </summary>
	private BitStringNode signatureData;

	/// <summary>
	/// The contents (content without algorithm identifier and signature data) of this request.
	/// </summary>
	private CertificationRequestInfo contents;

	/// <summary>
	/// The Subject of this request.
	/// </summary>
	private DistinguishedName subject;

	/// <summary>
	/// The extensions of this request.
	/// </summary>
	private CertificateExtensionCollection extensions;

	/// <summary>
	/// Initializes a new instance of the <see cref="CertificateRequest2"/> class.
	/// </summary>
	public CertificateRequest2(DistinguishedName subject, PublicKeyInfo publicKey)
	{
		if (subject == null)
			throw new ArgumentNullException(StringLookup.GetString(66419));
		if (publicKey == null)
			throw new ArgumentNullException(StringLookup.GetString(60937));

		this.contents = new CertificationRequestInfo();
		this.contents.SubjectName = subject;
		this.contents.SubjectPublicKey = publicKey;

		this.subject = subject;
		this.extensions = new CertificateExtensionCollection();
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CertificateRequest2"/> class.
	/// </summary>
	/// <param name="data">The request data in binary or PEM format.</param>
	/// <exception cref="ArgumentNullException">The <b>data</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</exception>
	/// <exception cref="ArgumentException">The <b>data</b> argument must not be an empty array.</exception>
	/// <exception cref="CryptographicException">Input doesn't represent a valid certification request.</exception>
	public CertificateRequest2(byte[] data)
	{
		if (data == null)
			throw new ArgumentNullException(StringLookup.GetString(27345));
		if (data.Length == 0)
			throw new ArgumentException(StringLookup.GetString(92280), StringLookup.GetString(27345));

		// detect PEM armor
		if (data[0] != 0x30)
		{
			// this looks like something that is PEM-armored
			data = ConvertPemToDer(data);
		}

		// Decoding fills rawContents, algorithmIdentifier and signatureData through AddChild, then
		// Close2 checks them and builds contents, subject and extensions, so a loaded request
		// counts as signed.
		Asn1DecodingStream.Decode(this, data);
	}

	/// <summary>
	/// Convert PEM-armored data to DER.
	/// </summary>
	private static byte[] ConvertPemToDer(byte[] data)
	{
		int i = 0;
		// Any byte of 0x7f or above rejects the whole input before text decoding, so non-ASCII
		// content yields a CryptographicException rather than silently altered characters.
		while (i < data.Length)
		{
			byte c = data[i];
			if (c >= 0x7f)
				throw new CryptographicException(StringLookup.GetString(68830));
			i++;
		}

		string s = TextEncodings.AsciiEncoding.GetString(data, 0, data.Length);
		// Trailing NUL padding and surrounding whitespace are removed first so that the header and
		// footer checks below can match exactly.
		s = s.TrimEnd('\0').Trim();
		s = s.Replace(StringLookup.GetString(68856), StringLookup.GetString(68832));

		string begin = StringLookup.GetString(68748);
		string end = StringLookup.GetString(68776);

		if (!s.StartsWith(begin, StringComparison.Ordinal))
			throw new CryptographicException(StringLookup.GetString(68830));

		if (!s.EndsWith(end, StringComparison.Ordinal))
			throw new CryptographicException(StringLookup.GetString(68830));

		// Keeps only the text between header and footer; the two ordinal checks above guarantee
		// the length passed here is never negative unless header and footer overlap in a very
		// short input.
		s = s.Substring(begin.Length, s.Length - begin.Length - end.Length);

		try
		{
			// A malformed base64 body is rethrown as CryptographicException, so callers only need
			// to catch one exception type for bad input.
			return Convert.FromBase64String(s);
		}
		catch (FormatException ex)
		{
			throw new CryptographicException(StringLookup.GetString(68934), ex);
		}
	}

	/// <summary>
	/// Verify initialization.
	/// </summary>
	private void VerifyInitialized()
	{
		// A signature is the marker of a complete request: it is set by signing or by decoding,
		// and without it there are no encoded request-info bytes to write.
		if (signatureData == null)
			throw new InvalidOperationException(StringLookup.GetString(68881));
	}

	/// <summary>
	/// Exports the request data to a PEM file.
	/// </summary>
	/// <param name="fileName">The name of the file to create.</param>
	/// <exception cref="ArgumentNullException">The <b>fileName</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</exception>
	/// <exception cref="InvalidOperationException">The request is not signed and cannot be encoded.</exception>
	/// <exception cref="System.IO.IOException">Error occurred while opening the file.</exception>
	public void SaveToFile(string fileName)
	{
		if (fileName == null)
			throw new ArgumentNullException(StringLookup.GetString(68908));

		VerifyInitialized();

		using (Stream stream = FileHelper.CreateFile(fileName))
		{
			WriteTo(stream);
		}
	}

	/// <summary>
	/// Exports the request data to the specified <see cref="System.IO.Stream"/>.
	/// </summary>
	/// <param name="stream">The stream to save the request data to.</param>
	/// <exception cref="ArgumentNullException">The <b>stream</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</exception>
	/// <exception cref="InvalidOperationException">The request is not signed and cannot be encoded.</exception>
	/// <exception cref="System.IO.IOException">An I/O error occurred - see inner exception.</exception>
	public void WriteTo(Stream stream)
	{
		if (stream == null)
			throw new ArgumentNullException(StringLookup.GetString(52177));

		byte[] der = GetEncoded();

		// The wrapper keeps the caller's stream open when the writer is disposed; disposing still
		// flushes the armoured text into it.
		using (StreamWriter writer = new StreamWriter(new NonClosingStream(stream, true)))
		{
			writer.WriteLine(StringLookup.GetString(68748));
			PemEncoding.WriteBase64Lines(writer, der);
			writer.WriteLine(StringLookup.GetString(68776));
		}
	}

	/// <summary>
	/// Determines whether the request has a valid signature.
	/// </summary>
	/// <returns>
	/// A <b>Bool</b> value indicating if the signature is valid
	/// </returns>
	public bool Verify()
	{
		return Verify(null);
	}

	/// <summary>
	/// Determines whether the request has a valid signature and, if specified, whether its subject matches the given name.
	/// </summary>
	public bool Verify(DistinguishedName issuerName)
	{
		if (signatureData == null)
			throw new InvalidOperationException(StringLookup.GetString(68881));

		// The signature is checked against the public key carried inside the request itself, so a
		// valid result shows the signer held the matching private key, not who that signer is.
		using (DiffieHellmanHelper cipher = new DiffieHellmanHelper())
		{
			cipher.ImportPublicKeyInfo(contents.SubjectPublicKey);
			// Verification uses the request-info bytes exactly as stored, not a re-encoding of
			// contents, so the signed bytes are checked as received.
			byte[] value = rawContents.Data;
			SignatureParameters param = new SignatureParameters
						{
							HashAlgorithm = algorithmIdentifier.GetHashAlgorithmId(true)
						};
			if (!cipher.VerifyData(value, signatureData.Content, param))
				return false;
		}

		// The subject is compared through string forms; the name check is skipped when null is
		// passed, which is what the parameterless overload does.
		if ((issuerName != null) && (contents.SubjectName.ToString() != issuerName.ToString()))
			return false;

		return true;
	}

	/// <summary>
	/// Signs the request using the provided private key.
	/// </summary>
	/// <param name="key">The private key - a subject of the request - to use for signing.</param>
	/// <param name="hashAlgorithm">The hash algorithm used to calculate the request's signature.</param>
	/// <exception cref="ArgumentNullException">The <b>key</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</exception>
	/// <exception cref="InvalidOperationException">The request content is already signed.</exception>
	public void Sign(PrivateKeyInfo key, SignatureHashAlgorithm hashAlgorithm)
	{
		if (key == null)
			throw new ArgumentNullException(StringLookup.GetString(15854));
		// A request can be signed only once; a second call would otherwise append the extension
		// attribute again and replace the signature.
		if (signatureData != null)
			throw new InvalidOperationException(StringLookup.GetString(68899));

		using (DiffieHellmanHelper cipher = new DiffieHellmanHelper())
		{
			cipher.ImportPrivateKeyInfo(key);
			algorithmIdentifier = cipher.GetAlgorithmIdentifier(hashAlgorithm);
			FinishSigning(cipher);
		}
	}

	/// <summary>
	/// Signs the request using the provided key helper.
	/// </summary>
	/// <param name="key">The key helper holding the private key to use for signing.</param>
	/// <param name="hashAlgorithm">The hash algorithm used to calculate the request's signature.</param>
	/// <exception cref="ArgumentNullException">The <b>key</b> argument must not be a <b>null</b> reference (<b>Nothing</b> in Visual Basic).</exception>
	/// <exception cref="InvalidOperationException">The request content is already signed.</exception>
	public void Sign(DiffieHellmanHelper key, SignatureHashAlgorithm hashAlgorithm)
	{
		if (key == null)
			throw new ArgumentNullException(StringLookup.GetString(8559));
		if (signatureData != null)
			throw new InvalidOperationException(StringLookup.GetString(68899));

		algorithmIdentifier = key.GetAlgorithmIdentifier(hashAlgorithm);
		FinishSigning(key);
	}

	/// <summary>
	/// Signs the request using the specified <see cref="AsymmetricAlgorithm"/> to create a signature.
	/// </summary>
	/// <param name="key">The asymmetric algorithm to use with the key data to sign the request.</param>
	/// <param name="hashAlgorithm">The hash algorithm used to calculate the request's signature.</param>
	/// <exception cref="ArgumentNullException">
	/// <para>The <b>key</b> parameter is <b>null</b>.</para>
	/// </exception>
	/// <exception cref="InvalidOperationException">
	/// <para>The certificate content is already signed.</para>
	/// </exception>
	public void Sign(AsymmetricAlgorithm key, SignatureHashAlgorithm hashAlgorithm)
	{
		if (key == null)
			throw new ArgumentNullException(StringLookup.GetString(8559));
		if (signatureData != null)
			throw new InvalidOperationException(StringLookup.GetString(68899));

		// The helper made from the caller's algorithm is disposed in finally, whether or not
		// signing succeeds.
		DiffieHellmanHelper impl = DiffieHellmanHelper.FromAlgorithm(key, false);

		try
		{
			algorithmIdentifier = impl.GetAlgorithmIdentifier(hashAlgorithm);
			FinishSigning(impl);
		}
		finally
		{
			// The null-conditional guards against FromAlgorithm returning null, so the finally
			// block cannot throw over an earlier exception.
			impl?.Dispose();
		}
	}

	/// <summary>
	/// Finishes signing, and encodes all the state into the request. Requires signing algorithm to be already set.
	/// </summary>
	/// <param name="cipher"></param>
	private void FinishSigning(DiffieHellmanHelper cipher)
	{
		// package extensions into a PKCS#9 attribute
		if (extensions.Count > 0)
		{
			// Extensions are stored inside the request info as one attribute holding their DER
			// encoding; nothing is added when the collection is empty.
			byte[] value = DerWriter.Encode(extensions);
			CryptographicAttributeNode extension = new CryptographicAttributeNode((ObjectIdentifier)StringLookup.GetString(69118), new byte[][] { value });
			contents.Attributes.Add(extension);
		}

		// re-encode PKCS#9 atributes
		extensions.SetReadOnly();
		contents.Attributes.SetReadOnly();
		byte[] pecs9Attributes = DerWriter.Encode(contents);

		// The exact bytes that are signed are kept as rawContents, so GetEncoded and Verify work
		// on the same bytes the signature covers.
		rawContents = new ContentNode(pecs9Attributes);

		SignatureParameters param = new SignatureParameters
		{
			HashAlgorithm = algorithmIdentifier.GetHashAlgorithmId(true)
		};

		byte[] signatureBytes = cipher.SignData(pecs9Attributes, param);

		// encode the final state
		signatureData = new BitStringNode(signatureBytes, 0);
	}

	/// <summary>
	/// Gets the public key of the current request.
	/// </summary>
	/// <value>
	/// The public key of the current request.
	/// </value>
	public PublicKeyInfo PublicKey
	{
		// For a request built in code, this is the key passed to the constructor, not a copy of
		// it.
		get { return contents.SubjectPublicKey; }
	}

	/// <summary>
	/// Gets the Subject public key of the current request.
	/// </summary>
	/// <exception cref="NotSupportedException">Property is deprecated, use the <see cref="PublicKey"/> property instead.</exception>
	[Browsable(false)]
	[Obsolete("This property has been deprecated and will be removed. Use PublicKey property instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public SubjectPublicKeyInfo LegacyPublicKeyInfo
	{
		get { throw new NotSupportedException(StringLookup.GetString(69096)); }
	}

	/// <summary>
	/// Gets the Subject of the current request.
	/// </summary>
	/// <value>
	/// The Subject of the current request.
	/// </value>
	public DistinguishedName Subject
	{
		// A decoded request holds the normalised form of the subject name, while a request built
		// in code holds the instance passed to its constructor.
		get { return subject; }
	}

	/// <summary>
	/// If present, gets the subject alternative names extension of the
	/// current request.
	/// </summary>
	/// <returns></returns>
	public string[] GetSubjectAlternativeNames()
	{
		CertificateExtension subjectAlternativeNamesExtension = null;

		// Only the first extension with the alternative-names identifier is read; any later
		// duplicates are ignored.
		for (int i = 0; i < extensions.Count; i++)
		{
			if (extensions[i].Oid != StringLookup.GetString(92316))
				continue;

			subjectAlternativeNamesExtension = extensions[i];
			break;
		}

		if (subjectAlternativeNamesExtension == null)
			return null;

		GeneralNameCollection nameContainer = new GeneralNameCollection();
		Asn1DecodingStream.Decode(nameContainer, subjectAlternativeNamesExtension.Value);

		System.Collections.ArrayList names = new System.Collections.ArrayList();

		// DNS names come first in the result, then IP addresses as text; other general-name kinds
		// are left out.
		foreach (string name in nameContainer.GetTextNames(GeneralNameKind.DnsName))
		{
			names.Add(name);
		}

		foreach (System.Net.IPAddress ip in nameContainer.GetIPAddresses())
		{
			names.Add(ip.ToString());
		}

		// Return null if no entries exist
		if (names.Count == 0)
			return null;

		return (string[])names.ToArray(typeof(string));
	}

	/// <summary>
	/// Gets the PKCS#9 attributes associated with current request.
	/// </summary>
	/// <value>
	/// The PKCS#9 attributes associated with current request.
	/// </value>
	public CryptographicAttributeCollection Attributes
	{
		get { return contents.Attributes; }
	}

	/// <summary>
	/// Gets the X.509v3 extensions associated with current request.
	/// </summary>
	/// <value>
	/// The X.509v3 extensions associated with current request.
	/// </value>
	public CertificateExtensionCollection Extensions
	{
		get { return extensions; }
	}

	/// <summary>
	/// Returns the encoded request as a Byte array.
	/// </summary>
	/// <returns>
	/// A Byte array containing the encoded request.
	/// </returns>
	/// <exception cref="InvalidOperationException">The request is not signed.</exception>
	public byte[] GetEncoded()
	{
		VerifyInitialized();
		return DerWriter.Encode(this);
	}

	#region internals

	void IAsn1Node.WriteTag(Asn1Type tag, bool packed, int index)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, tag, packed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type tag, bool packed, int index)
	{
		// The request is a sequence of request info, algorithm identifier and signature in that
		// order; any further element is ignored by returning null.
		switch (index)
		{
			case 0:
				rawContents = new ContentNode();
				return rawContents;
			case 1:
				algorithmIdentifier = new AlgorithmIdentifier();
				return algorithmIdentifier;
			case 2:
				signatureData = new BitStringNode();
				return signatureData;
			default:
				break;
		}

		return null;
	}

	void IAsn1Node.WriteContent(byte[] data, int offset, int count)
	{
	}

	void IAsn1Node.Close2()
	{
		if (rawContents == null)
			throw new CryptographicException(StringLookup.GetString(69026));
		if (algorithmIdentifier == null)
			throw new CryptographicException(StringLookup.GetString(69221));
		if (signatureData == null)
			throw new CryptographicException(StringLookup.GetString(69165));

		contents = new CertificationRequestInfo();
		Asn1DecodingStream.Decode(contents, rawContents.Data);

		subject = contents.SubjectName.Normalize();

		// Each matching attribute replaces the extensions collection, so with several extension
		// attributes the last one wins; only the first value of each is read.
		using (IEnumerator<CryptographicAttributeNode> nodes = contents.Attributes.GetItemEnumerator())
		{
			while (nodes.MoveNext())
			{
				CryptographicAttributeNode node = nodes.Current;
				if (node.Oid.Value != StringLookup.GetString(69118) || node.Values.Count == 0)
					continue;
				byte[] value = node.Values[0];
				extensions = new CertificateExtensionCollection(value);
				extensions.SetReadOnly();
			}
		}

		// Ensures Extensions is never null after decoding, even when the request has no extension
		// attribute.
		extensions = extensions ?? new CertificateExtensionCollection();
	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		// Written in the same three-part order that AddChild expects when decoding.
		writer.WriteSequenceItems(new IAsn1Node[] { rawContents, algorithmIdentifier, signatureData });
	}

	#endregion
}
