using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
	#region DistinguishedName

	/// <summary>
	/// Represents a X.500 Distinguished Name (DN) (read-only).
	/// </summary>
	[Serializable]
	public class DistinguishedName
	{
		#region Properties

		/// <summary>
		/// Every member reads the DER encoding through this property, taken from the wrapped
		/// X500DistinguishedName.
		/// </summary>
		private byte[] RawData
		{
			get { return _dn.RawData; }
		}

		#endregion

		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="T:DistinguishedName"/> class
		/// from its byte array encoding.
		/// </summary>
		/// <param name="encoded">The byte array encoding of the distinguished name.</param>
		public DistinguishedName(byte[] encoded)
		{
			_dn = new X500DistinguishedName(encoded);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="T:DistinguishedName"/> class
		/// from its <see cref="T:System.String"/> representation.
		/// </summary>
		/// <param name="baseDN">The Base <b>DN</b>.</param>
		/// <exception cref="T:System.ArgumentNullException"><paramref name="baseDN"/> is <b>null</b>.</exception>
		public DistinguishedName(string baseDN)
		{
			if (baseDN == null)
				throw new ArgumentNullException(StringLookup.GetString(95027));

			// load from string
			_dn = new X500DistinguishedName(baseDN, X500DistinguishedNameFlags.Reversed);

			// load with ASN.1
			_dn = new X500DistinguishedName(_dn.RawData);
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Buffer layout: a 32-bit length at offset 0, a pointer at offset IntPtr.Size, then the
		/// DER bytes at 2 * IntPtr.Size. For example, a 30-byte name on a 64-bit process gives a
		/// 46-byte buffer with the data at offset 16.
		/// </summary>
		internal NativeBuffer ToNativeBuffer()
		{
			byte[] data = _dn.RawData;
			NativeBuffer c = new NativeBuffer(data.Length + (2 * IntPtr.Size));
			c.WriteInt32(0, data.Length); // length
			// The pointer refers to an address inside this same buffer, so the buffer must stay at
			// its address while the pointer is read.
			c.WriteIntPtr(IntPtr.Size, new IntPtr(c.GetPointer().ToInt64() + (2 * IntPtr.Size))); // data offset
			c.CopyFrom(data, 0, data.Length, 2 * IntPtr.Size);
			return c;
		}

		/// <summary>
		/// Gets the common name (CN) for this DN.
		/// </summary>
		/// <returns>The common name.</returns>
		public string FindCommonName()
		{
			// Only the first matching attribute is returned, searching RDNs in encoded order. The
			// result is null when no RDN has that attribute.
			byte[] array = RawData;

			AttributeSequence dec = new AttributeSequence();
			Asn1DecodingStream.Decode(dec, array);

			foreach (AttributeSet i in dec)
			{
				foreach (AttributeEntry j in i)
				{
					if (j.Oid.Value != StringLookup.GetString(95024)) continue;
					return StringValue.Decode(j.Value).Text;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets the string values of the matching attributes of this DN.
		/// </summary>
		/// <returns>The attribute values.</returns>
		public string[] GetOidValues()
		{
			// Collects every matching value across all RDNs. Values that do not decode to text are
			// skipped, so an empty array can also mean that no match was text.
			byte[] array = RawData;

			List<string> list = new List<string>();
			AttributeSequence dec = new AttributeSequence();
			Asn1DecodingStream.Decode(dec, array);

			foreach (AttributeSet i in dec)
			{
				foreach (AttributeEntry j in i)
				{
					if (j.Oid.Value != StringLookup.GetString(95016)) continue;

					StringValue name = StringValue.Decode(j.Value);
					if (name.Text != null)
						list.Add(name.Text);
				}
			}
			return list.ToArray();
		}

		internal bool ContainsValue(string str)
		{
			byte[] array = RawData;

			AttributeSequence dec = new AttributeSequence();
			Asn1DecodingStream.Decode(dec, array);

			foreach (AttributeSet i in dec)
			{
				foreach (AttributeEntry j in i)
				{
					if (j.Oid.Value != StringLookup.GetString(95016)) continue;

					StringValue oid = StringValue.Decode(j.Value);
					// The comparison is ordinal and ignores case.
					if (string.Compare(oid.ToString(), str, StringComparison.OrdinalIgnoreCase) == 0) return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Builds a new name without the matching attributes. Any RDN left empty is dropped as
		/// well, and this instance is not changed.
		/// </summary>
		internal DistinguishedName Normalize()
		{
			byte[] array = RawData;

			AttributeSequence dec = new AttributeSequence();
			Asn1DecodingStream.Decode(dec, array);

			for (int i = 0; i < dec.Count; i++)
			{
				AttributeSet ava = dec[i];
				for (int j = 0; j < ava.Count; j++)
				{
					AttributeEntry aa = ava[j];
					if (aa.Oid.Value == StringLookup.GetString(95187))
					{
						ava.RemoveAt(j);
						// Step back so the entry that moved into slot j is not skipped.
						j--;
					}
				}
				if (ava.Count == 0)
				{
					dec.RemoveAt(i);
					// Step back so the RDN that moved into slot i is not skipped.
					i--;
				}
			}

			array = DerWriter.Encode(dec);
			return new DistinguishedName(array);
		}

		/// <summary>
		/// Determines whether two DNs are equal.
		/// </summary>
		/// <param name="obj">The object to compare to the current DN.</param>
		/// <returns><b>true</b> if the DNs are equal, <b>false</b> otherwise.</returns>
		public override bool Equals(object obj)
		{
			// Equality compares the DER bytes exactly. Names that differ only in string encoding
			// or RDN order therefore compare unequal.
			DistinguishedName tp = obj as DistinguishedName;
			if (tp == null) return false;

			byte[] e1 = RawData;
			byte[] e2 = tp.RawData;

			if (e1.Length != e2.Length) return false;
			for (int i = 0; i < e1.Length; i++)
			{
				if (e1[i] != e2[i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the hash code for this DN.
		/// </summary>
		/// <returns>A hash code for the current DN.</returns>
		public override int GetHashCode()
		{
			// The hash reads only the bytes that Equals compares, so equal names always hash
			// alike.
			byte[] e = RawData;

			int val = 0;
			for (int i = 0; i < e.Length; i++)
				val = ((val << 4) ^ (e[i] ^ (val >> 28)));
			return val;
		}

		/// <summary>
		/// Gets this DN encoded as DER.
		/// </summary>
		public byte[] CloneBytes()
		{
			// A copy is returned so callers cannot alter the stored encoding.
			return (byte[])(RawData.Clone());
		}

		/// <summary>
		/// Returns a <see cref="T:System.String"/> that represents the current 
		/// <see cref="T:Rebex.Security.Certificates.DistinguishedName"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.String"/> that represents the current 
		/// <see cref="T:Rebex.Security.Certificates.DistinguishedName"/>.
		/// </returns>
		public override string ToString()
		{
			// This text comes from X500DistinguishedName.Name, not from FormatBytes, so the two
			// outputs may differ.
			return _dn.Name;
		}

		/// <summary>
		/// Converts a string to a byte array using X.500 according to RFC 2253.
		/// </summary>
		/// <param name="s">The string to convert.</param>
		/// <returns>The array of bytes.</returns>
		public static byte[] ParseToBytes(string s)
		{
			byte[] b = DistinguishedNameParser.Parse(s);
			return b;
		}

		/// <summary>
		/// Converts a byte array to a string using X.500 according to RFC 2253.
		/// </summary>
		/// <param name="array">The array to convert.</param>
		/// <returns>The string.</returns>
		public static string FormatBytes(byte[] array)
		{
			return DistinguishedNameFormatter.Format(array);
		}
		#endregion

		private X500DistinguishedName _dn;
	}

	#endregion
}
