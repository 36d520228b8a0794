using Rebex.Security.Cryptography.Asn1;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Certificate collection - helper ASN.1 structure.
	/// </summary>
	/// <remarks>
	/// This class is for internal use only.
	/// </remarks>
	internal class CertificateCollection : Asn1Collection<Certificate>, IAsn1Node
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateCollection"/> class.
		/// </summary>
		public CertificateCollection()
			: base(Asn1Type.Set)
		{
		}

		/// <summary>
		/// Called by the decoder for each element of the set, so every decoded element becomes a
		/// new certificate appended in encoding order.
		/// </summary>
		IAsn1Node IAsn1Node.AddChild(Asn1Type type, bool isConstructed, int length)
		{
			var item = new Certificate();
			InnerList.Add(item);
			return item;
		}

		/// <summary>
		/// Matches by hash rather than by reference, so two separately loaded copies of the same
		/// certificate count as equal; null never matches.
		/// </summary>
		internal bool ContainsCertificate(Certificate cert)
		{
			if (cert == null)
				return false;

			byte[] certHash = cert.GetHash();
			for (int i = 0; i < Count; i++)
			{
				if (IntegerValue.AreEqual(certHash, this[i].GetHash()))
					return true;
			}

			return false;
		}
	}
}
