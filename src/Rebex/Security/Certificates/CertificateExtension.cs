using System;

using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Describes certificate extension.
	/// </summary>
	/// <example>
	/// Retrieving certificate extension by its OID code:
	/// <code>
	/// CertificateExtension subjectAltName = cert.Extensions["2.5.29.17"];</code>
	/// </example>
	public class CertificateExtension : IAsn1Node
	{
		internal const string SubjectKeyIdentifierOid = "2.5.29.14";
		internal const string AuthorityKeyIdentifierOid = "2.5.29.35";

		private Asn1Oid _oid;
		private BooleanNode _critical;
		private OctetStringValue _value;
		private byte[] _valueClone;

		/// <summary>
		/// Creates a new instance of the <see cref="CertificateExtension"/> class.
		/// </summary>
		/// <param name="oid">Extension Object Identifier (OID).</param>
		/// <param name="critical">If set to <c>true</c>, indicates the extension is critical. Most
		/// extensions do not need to be critical and should be set so to false.</param>
		/// <param name="value">Extension value.</param>
		public CertificateExtension(string oid, bool critical, byte[] value)
			: this(new ObjectIdentifier(oid), critical, value)
		{
		}

		/// <summary>
		/// The critical flag is stored only when true, so a non-critical extension encodes without
		/// the boolean, as the default-false encoding expects.
		/// </summary>
		internal CertificateExtension(ObjectIdentifier oid, bool critical, byte[] value)
		{
			_oid = new Asn1Oid(oid);
			if (critical)
				_critical = new BooleanNode(critical);
			_value = new OctetStringValue(value);
		}

		internal CertificateExtension()
		{
		}

		/// <summary>
		/// Creates an extension whose value is a sequence of the given object identifiers.
		/// </summary>
		/// <param name="critical">Whether the extension is critical.</param>
		/// <param name="values">Object identifiers to include.</param>
		/// <returns>The CertificateExtension object holding the encoded identifiers.</returns>
		public static CertificateExtension CreateFromOids(bool critical, params string[] values)
		{
			var oidList = new AttributeTypeCollection();

			foreach (string name in values)
			{
				var asn = new Asn1Oid(name);
				oidList.Add(asn);
			}

			return new CertificateExtension(new ObjectIdentifier(StringLookup.GetString(92350)), critical, DerWriter.Encode(oidList));
		}

		/// <summary>
		/// Creates the keyUsage extension -  a standard
		/// extension for X509v3.
		/// </summary>
		/// <param name="usage">Required key usages.</param>
		/// <returns>The CertificateExtension object representing the keyUsage flags.</returns>
		public static CertificateExtension CreateKeyUsage(KeyUses usage)
		{
			BitStringNode b = ToBitString(usage);

			return new CertificateExtension(new ObjectIdentifier(StringLookup.GetString(92296)), true, b.ToBytes());
		}

		/// <summary>
		/// The bit count is the position of the highest set usage flag, checked in ascending order
		/// so later checks overwrite earlier ones. For example, digitalSignature plus
		/// keyEncipherment gives a count of 3, so one byte is written with 5 unused bits. Flags up
		/// to the eighth fit in one byte; decipherOnly needs a second byte and 16 minus the count
		/// unused bits.
		/// </summary>
		private static BitStringNode ToBitString(KeyUses keyUsage)
		{
			// Only the low 16 bits of the flags are kept, matching the at most two bytes written
			// below.
			int value = (int)keyUsage & 0xffff;
			int bitCount = 0;

			if ((keyUsage & KeyUses.DigitalSignature) != 0)
				bitCount = 1;

			if ((keyUsage & KeyUses.NonRepudiation) != 0)
				bitCount = 2;

			if ((keyUsage & KeyUses.KeyEncipherment) != 0)
				bitCount = 3;

			if ((keyUsage & KeyUses.DataEncipherment) != 0)
				bitCount = 4;

			if ((keyUsage & KeyUses.KeyAgreement) != 0)
				bitCount = 5;

			if ((keyUsage & KeyUses.KeyCertSign) != 0)
				bitCount = 6;

			if ((keyUsage & KeyUses.CrlSign) != 0)
				bitCount = 7;

			if ((keyUsage & KeyUses.EncipherOnly) != 0)
				bitCount = 8;

			if ((keyUsage & KeyUses.DecipherOnly) != 0)
				bitCount = 9;

			if (bitCount <= 8)
			{
				byte[] singleByte = new byte[1];
				singleByte[0] = (byte)value;
				return new BitStringNode(singleByte, 8 - bitCount);
			}

			byte[] twoBytes = new byte[2];

			twoBytes[0] = (byte)(value & 0xff);
			twoBytes[1] = (byte)((value >> 8) & 0xff);

			return new BitStringNode(twoBytes, 16 - bitCount);
		}

		/// <summary>
		/// Gets extension's Object Identifier (OID).
		/// </summary>
		/// <value>
		/// Extension's OID.
		/// </value>
		/// <remarks>
		/// <p>
		/// An OID is used to uniquely identify extensions. For example, OID code 2.5.29.17 is how the
		/// X509v3 specification defines the "Subject Alt name" extension.
		/// OIDs are numbers delimited by points.
		/// </p>
		/// </remarks>
		public string Oid
		{
			get { return _oid.Oid.Value; }
		}

		/// <summary>
		/// Gets a value indicating whether the extension is marked as critical.
		/// </summary>
		/// <value>
		/// <see langword="true"/> if that the extension is critical; otherwise, <see langword="false"/>.
		/// </value>
		/// <remarks>
		/// <p>
		/// If an extension is marked as "critical", then it must be understood and processed by implementations
		/// (if implementation reads it)... Otherwise the certificate must be subsequently rejected.
		/// </p>
		/// <note type="important">
		/// Most extensions do not need to be marked as critical.
		/// </note>
		/// </remarks>
		public bool Critical
		{
			get
			{
				if (_critical == null)
					return false;

				return _critical.GetValue();
			}
		}

		/// <summary>
		/// Gets the raw value of extension data. Returns copy of internal data.
		/// </summary>
		/// <remarks>
		/// <p>
		/// The extension data are context-specific and depend on how the extension is defined in
		/// responsible standard (X.509v3, etc.).
		/// </p>
		/// </remarks>
		public byte[] Value
		{
			get
			{
				// The copy is made once and cached, so later reads return the same array and
				// changes to it are seen by every caller of this property.
				if (_valueClone == null)
				{
					_valueClone = (byte[])_value.Content.Clone();
				}
				return _valueClone;
			}
		}

		void IAsn1Node.WriteTag(Asn1Type type, bool isConstructed, int length)
		{
			Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence, type, isConstructed);
		}

		/// <summary>
		/// Position 1 is either the optional critical boolean or, when it is absent, the value
		/// itself; position 2 is taken as the value only if position 1 was not, and anything else
		/// is ignored by returning null.
		/// </summary>
		IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool isConstructed, int index)
		{
			switch (index)
			{
				case 0:
					_oid = new Asn1Oid();
					return _oid;

				case 1:
				{
					if (type == Asn1Type.Boolean)
					{
						_critical = new BooleanNode();
						return _critical;
					}

					_value = new OctetStringValue();
					return _value;
				}

				case 2:
				{
					if (_value != null)
						return null;

					_value = new OctetStringValue();
					return _value;
				}
			}

			return null;
		}

		void IAsn1Node.WriteContent(byte[] encodedData, int valueOffset, int valueLength)
		{
		}

		void IAsn1Node.Close2()
		{
		}

		/// <summary>
		/// The critical boolean is written only when present, mirroring the optional position
		/// accepted during decoding.
		/// </summary>
		void IAsn1Node.Accept(DerWriter encoder)
		{
			if (_critical != null)
			{
				encoder.WriteSequenceItems(new IAsn1Node[] { _oid, _critical, _value });
			}
			else
			{
				encoder.WriteSequenceItems(new IAsn1Node[] { _oid, _value });
			}
		}
	}
}
