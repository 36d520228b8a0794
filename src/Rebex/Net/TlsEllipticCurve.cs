using System;

namespace Rebex.Net
{
	/// <summary>
	/// Contains values specifying elliptic curves that can be used for ephemeral client key exchange in ECDHE cipher suites.
	/// </summary>
	[Flags]
	internal enum TlsEllipticCurve : long
	{
		/// <summary>
		/// No elliptic curve is specified.
		/// <para>This value is set when neither of <see cref="TlsSettings.SupportedCipherSuites"/> values is a ECDHE-cipher suite.</para>
		/// </summary>
		None	= 0x00000000000000L,
		/// <summary>
		/// NIST P-256
		/// </summary>
		NistP256	= 0x00000000000001L,
		/// <summary>
		/// NIST P-384
		/// </summary>
		NistP384	= 0x00000000000002L,
		/// <summary>
		/// NIST P-521
		/// </summary>
		NistP521	= 0x00000000000004L,
		/// <summary>
		/// IETF RFC 5639
		/// </summary>
		BrainpoolP256R1	= 0x00000000000008L,
		/// <summary>
		/// IETF RFC 5639
		/// </summary>
		BrainpoolP384R1	= 0x00000000000010L,
		/// <summary>
		/// IETF RFC 5639
		/// </summary>
		BrainpoolP512R1	= 0x00000000000020L,
		/// <summary>
		/// Curve25519. Name used when negotiating is "ecdh_x25519".
		/// </summary>
		Curve25519	= 0x00000000000040L,

		/// <summary>
		/// All curves.
		/// </summary>
		All	= 0x0000007FFFFFFFFFL
	}
}
