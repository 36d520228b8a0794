using System;

namespace Rebex.Security.Cryptography.Asn1 {
	/// <summary>
	/// ASN.1 universal tag based types
	/// </summary>
	enum Asn1Type {
		/// <summary>
		/// Negative values are internal markers with no universal tag number.
		/// </summary>
		/// <summary>
		/// Wildcards for ANY and CHOICE handlers, which accept whatever tag arrives.
		/// </summary>
		Choice = -6,
		Any = -5,
		AnyString = -4,
		AnyTime = -3,
		Unknown = -2,
		Tagged = -1,

		/// <summary>
		/// From here, each value equals its ASN.1 universal tag number.
		/// </summary>
		Boolean = 1,
		Integer = 2,
		BitString = 3,
		OctetString = 4,
		Null = 5,
		Oid = 6,
		Enumerated = 10,
		Sequence = 16,
		Set = 17,
		PrintableString = 19,
		T61String = 20,
		IA5String = 22,
		UtcTime = 23,
		GeneralizedTime = 24,

		GraphicString = 25,
		VisibleString = 26,
		GeneralString = 27,
		UniversalString = 28,
		BmpString = 30,
		/// <summary>
		/// Tag 12, out of numeric order; order does not matter.
		/// </summary>
		Utf8String = 12,
	}
}
