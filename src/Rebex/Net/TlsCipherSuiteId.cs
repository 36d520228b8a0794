/*
 * Gives each TLS cipher suite its two-byte identifier as sent in the handshake. Members are
 * grouped by key exchange and protocol generation, not by number. No two members share a value, so
 * each code maps back to exactly one name.
 */
namespace Rebex.Net
{
	/// <summary>
	/// Lists cipher suites supported by Rebex TLS.
	/// </summary>
	internal enum TlsCipherSuiteId
	{
		///////////////////////////////////////////////////////////////////////////
		//
		// Well-known cipher suites (IANA registry)
		//
		///////////////////////////////////////////////////////////////////////////
		NULL						= 0x0000,		/* used for errors */
		/// <summary>
		/// EXPORT suites are the 40-bit and 56-bit variants and are mixed in with full-strength
		/// suites, not kept in a separate numeric range.
		/// </summary>
		RSA_EXPORT_WITH_RC4_40_MD5	= 0x0003,
		RSA_WITH_RC4_128_MD5		= 0x0004,
		RSA_WITH_RC4_128_SHA		= 0x0005,
		RSA_EXPORT_WITH_RC2_CBC_40_MD5	= 0x0006,
		RSA_EXPORT_WITH_DES40_CBC_SHA	= 0x0008,
		RSA_WITH_DES_CBC_SHA		= 0x0009,
		RSA_WITH_3DES_EDE_CBC_SHA	= 0x000A,
		RSA_WITH_AES_128_CBC_SHA	= 0x002F,
		RSA_WITH_AES_256_CBC_SHA	= 0x0035,
		/// <summary>
		/// Declaration order is not numeric order: 0x0062 and 0x0064 come before 0x003C, and
		/// Enum.GetValues returns members sorted by value.
		/// </summary>
		RSA_EXPORT1024_WITH_DES_CBC_SHA	= 0x0062,
		RSA_EXPORT1024_WITH_RC4_56_SHA	= 0x0064,
		RSA_WITH_AES_128_CBC_SHA256	= 0x003C,
		RSA_WITH_AES_256_CBC_SHA256	= 0x003D,
		/// <summary>
		/// The GCM suites fill 0x009C to 0x00A3, split between the RSA, DHE_RSA and DHE_DSS key
		/// exchanges.
		/// </summary>
		RSA_WITH_AES_128_GCM_SHA256	= 0x009C,
		RSA_WITH_AES_256_GCM_SHA384	= 0x009D,
		DHE_RSA_EXPORT_WITH_DES40_CBC_SHA	= 0x0014,
		DHE_RSA_WITH_DES_CBC_SHA	= 0x0015,
		DHE_RSA_WITH_3DES_EDE_CBC_SHA	= 0x0016,
		DHE_RSA_WITH_AES_128_CBC_SHA	= 0x0033,
		DHE_RSA_WITH_AES_256_CBC_SHA	= 0x0039,
		DHE_RSA_WITH_AES_128_CBC_SHA256	= 0x0067,
		DHE_RSA_WITH_AES_256_CBC_SHA256	= 0x006B,
		DHE_RSA_WITH_AES_128_GCM_SHA256	= 0x009E,
		DHE_RSA_WITH_AES_256_GCM_SHA384	= 0x009F,
		DHE_DSS_WITH_AES_128_GCM_SHA256	= 0x00A2,
		DHE_DSS_WITH_AES_256_GCM_SHA384	= 0x00A3,
		/// <summary>
		/// Elliptic-curve suites use the 0xC0xx block, with ECDSA and RSA interleaved: 0xC007 to
		/// 0xC00A are ECDSA and 0xC011 to 0xC014 are RSA.
		/// </summary>
		ECDHE_ECDSA_WITH_RC4_128_SHA = 0xC007,
		ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA = 0xC008,
		ECDHE_ECDSA_WITH_AES_128_CBC_SHA = 0xC009,
		ECDHE_ECDSA_WITH_AES_256_CBC_SHA = 0xC00A,
		ECDHE_ECDSA_WITH_AES_128_CBC_SHA256	= 0xC023,
		ECDHE_ECDSA_WITH_AES_256_CBC_SHA384	= 0xC024,
		ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 = 0xC02B,
		ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 = 0xC02C,
		ECDHE_RSA_WITH_RC4_128_SHA = 0xC011,
		ECDHE_RSA_WITH_3DES_EDE_CBC_SHA	= 0xC012,
		ECDHE_RSA_WITH_AES_128_CBC_SHA = 0xC013,
		ECDHE_RSA_WITH_AES_256_CBC_SHA = 0xC014,
		ECDHE_RSA_WITH_AES_128_CBC_SHA256 = 0xC027,
		ECDHE_RSA_WITH_AES_256_CBC_SHA384 = 0xC028,
		ECDHE_RSA_WITH_AES_128_GCM_SHA256	= 0xC02F,
		ECDHE_RSA_WITH_AES_256_GCM_SHA384	= 0xC030,
		/// <summary>
		/// The ChaCha20-Poly1305 suites are contiguous, from 0xCCA8 to 0xCCAA.
		/// </summary>
		ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256	= 0xCCA8,
		ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256	= 0xCCA9,
		DHE_RSA_WITH_CHACHA20_POLY1305_SHA256	= 0xCCAA,

		//
		// TLS 1.0 DSS suites
		//
		DHE_DSS_EXPORT_WITH_DES40_CBC_SHA	= 0x0011,
		/// <summary>
		/// These DSS suites fall inside the 0x0011 to 0x0066 range shared with the RSA suites
		/// above.
		/// </summary>
		DHE_DSS_WITH_DES_CBC_SHA	= 0x0012,
		DHE_DSS_WITH_3DES_EDE_CBC_SHA	= 0x0013,
		DHE_DSS_WITH_AES_128_CBC_SHA= 0x0032,
		DHE_DSS_WITH_AES_256_CBC_SHA= 0x0038,
		DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA	= 0x0063,
		DHE_DSS_EXPORT1024_WITH_RC4_56_SHA	= 0x0065,
		DHE_DSS_WITH_RC4_128_SHA	= 0x0066,

		//
		// TLS 1.2 suites
		//
		DHE_DSS_WITH_AES_128_CBC_SHA256	= 0x0040,
		DHE_DSS_WITH_AES_256_CBC_SHA256	= 0x006A,

		//
		// Anonymous (TLS 1.0 and 1.2)
		//
		DH_anon_WITH_RC4_128_MD5	= 0x0018,
		/// <summary>
		/// DH_anon suites do not authenticate the server, so no certificate check applies to them.
		/// </summary>
		DH_anon_WITH_DES_CBC_SHA	= 0x001A,
		DH_anon_WITH_3DES_EDE_CBC_SHA	= 0x001B,
		DH_anon_WITH_AES_128_CBC_SHA	= 0x0034,
		DH_anon_WITH_AES_256_CBC_SHA	= 0x003A,
		DH_anon_WITH_AES_128_CBC_SHA256	= 0x006C,
		DH_anon_WITH_AES_256_CBC_SHA256	= 0x006D,
		/// <summary>
		/// 0xF372 is the only Twofish suite and lies outside every other range used here.
		/// </summary>
		DH_anon_WITH_TWOFISH_CBC_SHA256 = 0xF372,

		///////////////////////////////////////////////////////////////////////////
		//
		// TLS extensions
		//
		///////////////////////////////////////////////////////////////////////////
		EMPTY_RENEGOTIATION_INFO_SCSV = 255,

	}
}
