using System;
using System.Collections.Generic;
using System.Text;
using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Describes certificate extensions.
	/// </summary>
	/// <example>
	/// Retrieving certificate extension by its OID code:
	/// <code>
	/// CertificateExtension subjectAltName = cert.Extensions["2.5.29.17"];</code>
	/// </example>
	public class CertificateExtensionCollection : Asn1Collection<CertificateExtension>, IAsn1Node
	{
		internal CertificateExtensionCollection()
			: base(Asn1Type.Sequence)
		{
		}

		/// <overloads>
		/// Creates a new instance of the <see cref="CertificateExtensionCollection"/> class.
		/// </overloads>
		/// <summary>
		/// Creates a new instance of the <see cref="CertificateExtensionCollection"/> class.
		/// </summary>
		/// <param name="data">The encoded data to decoded.</param>
		public CertificateExtensionCollection(byte[] data)
			: this()
		{
			Asn1DecodingStream.Decode(this, data);
		}

		/// <summary>
		/// Each decoded sequence element becomes a new extension appended in encoding order.
		/// </summary>
		IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool isConstructed, int length)
		{
			var newExtension = new CertificateExtension();
			InnerList.Add(newExtension);
			return newExtension;
		}

		/// <summary>
		/// Gets the extension by its OID code. Returns <c>null</c> if there is no such extension in the collection.
		/// </summary>
		/// <value><see cref="CertificateExtension"/> object
		/// or <c>null</c><c> </c>if desired extension is not in collection.</value>
		/// <remarks>
		/// <p>
		/// An Object Identifier (OID) is a globally unique code defined for each extension. It uniquely identifies the format
		/// of the value whithin certificate extension. For example, OID code 2.5.29.17 is how the X509v3 specification defines
		/// the "Subject Alt name" extension.
		/// </p>
		/// </remarks>
		/// <example>
		/// Retrieving certificate extension by its OID code:
		/// <code>
		/// CertificateExtension subjectAltName = cert.Extensions["2.5.29.17"];</code>
		/// </example>
		public CertificateExtension this[string oid]
		{
			get
			{
				if (oid == null)
					throw new System.ArgumentNullException(StringLookup.GetString(95754));

				// Parsing the given string as an identifier first normalises it, so the comparison
				// below is against the parsed value and not the raw text; the first matching
				// extension wins when duplicates exist.
				var objectIdentifier = new Rebex.Security.Cryptography.ObjectIdentifier(oid);
				using (IEnumerator<CertificateExtension> enumerator = GetItemEnumerator())
				{
					while (enumerator.MoveNext())
					{
						CertificateExtension extension = enumerator.Current;
						if (extension.Oid == objectIdentifier.Value)
							return extension;
					}
				}
				return null;
			}
		}
	}
}
