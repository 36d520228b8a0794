/*
 * Keeps a fixed table of TLS 1.0-1.2 cipher suite parameters and turns suite identifiers into
 * cipher descriptions for a connection. Find scans the static Suites table by id. GetCipher copies
 * the matching entry, adding the negotiated protocol version and the PRF hash that version uses,
 * and leaves the shared table entry unchanged. GetSuite and GetSuiteId convert between
 * TlsCipherSuiteId and the TlsCipherSuite flag by enum member name, and only for ids in the table.
 * OrderSuites turns a flag set into a list in preference order. All fields are readonly, so an
 * instance never changes after construction.
 */
using System;
using System.Collections.Generic;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// Parameters of a TLS 1.0-1.2 cipher suite: bulk cipher, MAC, key exchange and sizes (in
	/// bytes, except ExportKeySize, which is the largest RSA key in bits an export suite allows).
	/// </summary>
	internal class TlsCipher
	{
		/// <summary>
		/// The cipher of a connection that has not negotiated one.
		/// </summary>
		public static readonly TlsCipher None = new TlsCipher(TlsBulkCipherAlgorithm.None, TlsMacAlgorithm.None, TlsBulkCipherMode.None, 0, 0, 0, 0, 0, 0, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.None, TlsCipherSuiteId.NULL, SignatureHashAlgorithm.MD5SHA1);

		/// <summary>
		/// The known suites. Protocol is None here; GetCipher fills in the negotiated version.
		/// The PRF hash is the TLS 1.2 one.
		/// </summary>
		private static readonly TlsCipher[] Suites = new TlsCipher[]
		{
			new TlsCipher(TlsBulkCipherAlgorithm.RC4, TlsMacAlgorithm.MD5, TlsBulkCipherMode.Stream, 0, 16, 5, 512, 0, 16, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_EXPORT_WITH_RC4_40_MD5, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.RC4, TlsMacAlgorithm.MD5, TlsBulkCipherMode.Stream, 0, 16, 16, 0, 0, 16, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_RC4_128_MD5, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.RC4, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.Stream, 0, 16, 16, 0, 0, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_RC4_128_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.RC2, TlsMacAlgorithm.MD5, TlsBulkCipherMode.CBC, 8, 16, 5, 512, 8, 16, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_EXPORT_WITH_RC2_CBC_40_MD5, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.DES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 8, 5, 512, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_EXPORT_WITH_DES40_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.DES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 8, 8, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_DES_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.TripleDES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 24, 24, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_3DES_EDE_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_AES_128_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_AES_256_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.DES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 8, 8, 1024, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_EXPORT1024_WITH_DES_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.RC4, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.Stream, 0, 16, 7, 1024, 0, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_EXPORT1024_WITH_RC4_56_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_AES_128_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_AES_256_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 16, 16, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_AES_128_GCM_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 32, 32, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.RSA, TlsCipherSuiteId.RSA_WITH_AES_256_GCM_SHA384, SignatureHashAlgorithm.SHA384),
			new TlsCipher(TlsBulkCipherAlgorithm.DES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 8, 5, 512, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_EXPORT_WITH_DES40_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.DES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 8, 8, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_WITH_DES_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.TripleDES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 24, 24, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_WITH_3DES_EDE_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_WITH_AES_128_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_WITH_AES_256_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_WITH_AES_128_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_WITH_AES_256_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 16, 16, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_WITH_AES_128_GCM_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 32, 32, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_WITH_AES_256_GCM_SHA384, SignatureHashAlgorithm.SHA384),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 16, 16, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_WITH_AES_128_GCM_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 32, 32, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_WITH_AES_256_GCM_SHA384, SignatureHashAlgorithm.SHA384),
			new TlsCipher(TlsBulkCipherAlgorithm.RC4, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.Stream, 0, 16, 16, 0, 0, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_ECDSA, TlsCipherSuiteId.ECDHE_ECDSA_WITH_RC4_128_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.TripleDES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 24, 24, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_ECDSA, TlsCipherSuiteId.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_ECDSA, TlsCipherSuiteId.ECDHE_ECDSA_WITH_AES_128_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_ECDSA, TlsCipherSuiteId.ECDHE_ECDSA_WITH_AES_256_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_ECDSA, TlsCipherSuiteId.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA384, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 48, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_ECDSA, TlsCipherSuiteId.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384, SignatureHashAlgorithm.SHA384),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 16, 16, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_ECDSA, TlsCipherSuiteId.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 32, 32, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_ECDSA, TlsCipherSuiteId.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384, SignatureHashAlgorithm.SHA384),
			new TlsCipher(TlsBulkCipherAlgorithm.RC4, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.Stream, 0, 16, 16, 0, 0, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_RSA, TlsCipherSuiteId.ECDHE_RSA_WITH_RC4_128_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.TripleDES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 24, 24, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_RSA, TlsCipherSuiteId.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_RSA, TlsCipherSuiteId.ECDHE_RSA_WITH_AES_128_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_RSA, TlsCipherSuiteId.ECDHE_RSA_WITH_AES_256_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_RSA, TlsCipherSuiteId.ECDHE_RSA_WITH_AES_128_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA384, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 48, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_RSA, TlsCipherSuiteId.ECDHE_RSA_WITH_AES_256_CBC_SHA384, SignatureHashAlgorithm.SHA384),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 16, 16, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_RSA, TlsCipherSuiteId.ECDHE_RSA_WITH_AES_128_GCM_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 16, 32, 32, 0, 4, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_RSA, TlsCipherSuiteId.ECDHE_RSA_WITH_AES_256_GCM_SHA384, SignatureHashAlgorithm.SHA384),
			new TlsCipher(TlsBulkCipherAlgorithm.Chacha20Poly1305, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 0, 32, 32, 0, 12, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_RSA, TlsCipherSuiteId.ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.Chacha20Poly1305, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 0, 32, 32, 0, 12, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.ECDHE_ECDSA, TlsCipherSuiteId.ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.Chacha20Poly1305, TlsMacAlgorithm.None, TlsBulkCipherMode.AEAD, 0, 32, 32, 0, 12, 0, 16, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_RSA, TlsCipherSuiteId.DHE_RSA_WITH_CHACHA20_POLY1305_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.DES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 8, 5, 512, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_EXPORT_WITH_DES40_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.DES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 8, 8, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_WITH_DES_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.TripleDES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 24, 24, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_WITH_3DES_EDE_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_WITH_AES_128_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_WITH_AES_256_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.DES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 8, 8, 1024, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.RC4, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.Stream, 0, 16, 7, 1024, 0, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_EXPORT1024_WITH_RC4_56_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.RC4, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.Stream, 0, 16, 16, 0, 0, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_WITH_RC4_128_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_WITH_AES_128_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DHE_DSS, TlsCipherSuiteId.DHE_DSS_WITH_AES_256_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.RC4, TlsMacAlgorithm.MD5, TlsBulkCipherMode.Stream, 0, 16, 16, 0, 0, 16, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DH_anon, TlsCipherSuiteId.DH_anon_WITH_RC4_128_MD5, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.DES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 8, 8, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DH_anon, TlsCipherSuiteId.DH_anon_WITH_DES_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.TripleDES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 8, 24, 24, 0, 8, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DH_anon, TlsCipherSuiteId.DH_anon_WITH_3DES_EDE_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DH_anon, TlsCipherSuiteId.DH_anon_WITH_AES_128_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA1, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 20, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DH_anon, TlsCipherSuiteId.DH_anon_WITH_AES_256_CBC_SHA, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 16, 16, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DH_anon, TlsCipherSuiteId.DH_anon_WITH_AES_128_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DH_anon, TlsCipherSuiteId.DH_anon_WITH_AES_256_CBC_SHA256, SignatureHashAlgorithm.SHA256),
			new TlsCipher(TlsBulkCipherAlgorithm.Twofish, TlsMacAlgorithm.SHA256, TlsBulkCipherMode.CBC, 16, 32, 32, 0, 16, 32, 0, TlsProtocol.None, TlsKeyExchangeAlgorithm.DH_anon, TlsCipherSuiteId.DH_anon_WITH_TWOFISH_CBC_SHA256, SignatureHashAlgorithm.SHA256)
		};

		/// <summary>
		/// Bulk cipher. Together with _cipherMode it decides whether _macSize or _authTagSize holds
		/// the integrity size.
		/// </summary>
		private readonly TlsBulkCipherAlgorithm _cipherAlgorithm;
		private readonly TlsMacAlgorithm _macAlgorithm;
		/// <summary>
		/// Stream, CBC or AEAD. In the table every AEAD entry has MAC algorithm None, a MAC size of
		/// 0 and a tag size of 16. Every stream and CBC entry has a tag size of 0.
		/// </summary>
		private readonly TlsBulkCipherMode _cipherMode;
		/// <summary>
		/// Cipher block length in bytes. It is 0 for the RC4 stream entries and for
		/// ChaCha20-Poly1305, 8 for DES, 3DES and RC2, and 16 for AES and Twofish.
		/// </summary>
		private readonly int _blockSize;
		/// <summary>
		/// Key length the cipher runs with. For some export suites it is larger than
		/// _keyMaterialSize: RSA_EXPORT_WITH_RC4_40_MD5 has 16 here and 5 as key material.
		/// </summary>
		private readonly int _keySize;
		private readonly int _keyMaterialSize;
		/// <summary>
		/// Largest RSA key in bits for an export suite; the table uses 512 or 1024. A value of 0
		/// marks a non-export suite and makes Exportable false.
		/// </summary>
		private readonly int _exportKeySize;
		/// <summary>
		/// Table values are the block size for CBC entries, 0 for stream entries, 4 for the AES-GCM
		/// entries and 12 for the ChaCha20-Poly1305 entries.
		/// </summary>
		private readonly int _ivSize;
		/// <summary>
		/// MAC output length in bytes: 16 for MD5, 20 for SHA-1, 32 for SHA-256, 48 for SHA-384,
		/// and 0 for AEAD entries, which use _authTagSize instead.
		/// </summary>
		private readonly int _macSize;
		/// <summary>
		/// Length of the AEAD tag. It is 16 for every AEAD entry in the table and 0 for all others.
		/// </summary>
		private readonly int _authTagSize;
		/// <summary>
		/// None in every table entry and in the None cipher. Only copies made by GetCipher carry a
		/// real version.
		/// </summary>
		private readonly TlsProtocol _protocol;
		private readonly TlsKeyExchangeAlgorithm _keyExchangeAlgorithm;
		/// <summary>
		/// Find compares this value. If two entries ever share an id, the first one in Suites wins.
		/// </summary>
		private readonly TlsCipherSuiteId _id;
		/// <summary>
		/// In table entries this is the TLS 1.2 PRF hash. Copies that GetCipher makes for earlier
		/// versions hold MD5SHA1 instead.
		/// </summary>
		private readonly SignatureHashAlgorithm _prfHashAlgorithm;

		/// <summary>
		/// Stores the values exactly as given, with no range or consistency check. Callers must
		/// pass values that fit together, for example a MAC size of 0 together with AEAD mode.
		/// </summary>
		public TlsCipher(TlsBulkCipherAlgorithm cipherAlgorithm, TlsMacAlgorithm macAlgorithm, TlsBulkCipherMode cipherMode, int blockSize, int keySize, int keyMaterialSize, int exportKeySize, int ivSize, int macSize, int authTagSize, TlsProtocol protocol, TlsKeyExchangeAlgorithm keyExchangeAlgorithm, TlsCipherSuiteId id, SignatureHashAlgorithm prfHashAlgorithm)
		{
			_cipherAlgorithm = cipherAlgorithm;
			_macAlgorithm = macAlgorithm;
			_cipherMode = cipherMode;
			_blockSize = blockSize;
			_keySize = keySize;
			_keyMaterialSize = keyMaterialSize;
			_exportKeySize = exportKeySize;
			_ivSize = ivSize;
			_macSize = macSize;
			_authTagSize = authTagSize;
			_protocol = protocol;
			_keyExchangeAlgorithm = keyExchangeAlgorithm;
			_id = id;
			_prfHashAlgorithm = prfHashAlgorithm;
		}

		public TlsBulkCipherAlgorithm CipherAlgorithm
		{
			get { return _cipherAlgorithm; }
		}

		public TlsMacAlgorithm MacAlgorithm
		{
			get { return _macAlgorithm; }
		}

		public TlsBulkCipherMode CipherMode
		{
			get { return _cipherMode; }
		}

		public int BlockSize
		{
			get { return _blockSize; }
		}

		/// <summary>
		/// Size of the write key used by the cipher.
		/// </summary>
		public int KeySize
		{
			get { return _keySize; }
		}

		/// <summary>
		/// Size of the write key taken from the key block; smaller than KeySize for most export suites.
		/// </summary>
		public int KeyMaterialSize
		{
			get { return _keyMaterialSize; }
		}

		public int ExportKeySize
		{
			get { return _exportKeySize; }
		}

		/// <summary>
		/// For AEAD suites this is not the block size: AES-GCM entries give 4 and ChaCha20-Poly1305
		/// entries give 12.
		/// </summary>
		public int IvSize
		{
			get { return _ivSize; }
		}

		public int MacSize
		{
			get { return _macSize; }
		}

		public int AuthTagSize
		{
			get { return _authTagSize; }
		}

		/// <summary>
		/// Reads None for table entries and for the None cipher. Instances from GetCipher carry the
		/// version cast from the caller's integer.
		/// </summary>
		public TlsProtocol Protocol
		{
			get { return _protocol; }
		}

		public TlsKeyExchangeAlgorithm KeyExchangeAlgorithm
		{
			get { return _keyExchangeAlgorithm; }
		}

		/// <summary>
		/// The hash comes from the table only when the protocol is TLS 1.2 or later; otherwise
		/// GetCipher has put MD5SHA1 here.
		/// </summary>
		public SignatureHashAlgorithm PrfHashAlgorithm
		{
			get { return _prfHashAlgorithm; }
		}

		/// <summary>
		/// True only for CBC mode; stream and AEAD suites give false.
		/// </summary>
		public bool Cbc
		{
			get { return _cipherMode == TlsBulkCipherMode.CBC; }
		}

		/// <summary>
		/// Derived from ExportKeySize rather than stored separately.
		/// RSA_EXPORT1024_WITH_DES_CBC_SHA counts as export because its value is 1024, even though
		/// its key size and key material size are both 8.
		/// </summary>
		public bool Exportable
		{
			get { return _exportKeySize != 0; }
		}

		/// <summary>
		/// The key algorithm the server certificate must have; Unsupported for anonymous suites.
		/// </summary>
		public KeyAlgorithm CertificateKeyAlgorithm
		{
			get
			{
				// The key exchange alone decides the result: RSA for plain RSA and both ephemeral
				// RSA variants, DSA for DHE_DSS, and ECDsa for ECDHE_ECDSA.
				switch (_keyExchangeAlgorithm)
				{
					case TlsKeyExchangeAlgorithm.RSA:
					case TlsKeyExchangeAlgorithm.DHE_RSA:
					case TlsKeyExchangeAlgorithm.ECDHE_RSA:
						return KeyAlgorithm.RSA;
					case TlsKeyExchangeAlgorithm.DHE_DSS:
						return KeyAlgorithm.DSA;
					case TlsKeyExchangeAlgorithm.ECDHE_ECDSA:
						return KeyAlgorithm.ECDsa;
					// DH_anon and None reach this branch, because anonymous suites use no server
					// certificate.
					default:
						return KeyAlgorithm.Unsupported;
				}
			}
		}

		/// <summary>
		/// Gets the cipher of a suite for a protocol version (0x0300 to 0x0303). Versions before
		/// TLS 1.2 use the MD5/SHA-1 PRF.
		/// </summary>
		public static TlsCipher GetCipher(TlsCipherSuiteId id, int version)
		{
			// An unknown id raises an IllegalParameter alert instead of returning null. Callers
			// therefore get either a full description or an exception.
			TlsCipher suite = Find(id);
			if (suite == null)
				throw new TlsException(AlertCode.IllegalParameter);

			// The integer is cast directly with no range check. The caller must pass a value that
			// matches a TlsProtocol member.
			TlsProtocol protocol = (TlsProtocol)version;
			// Compares the enum's numeric values. On a TLS 1.0 connection
			// ECDHE_RSA_WITH_AES_256_GCM_SHA384 gets MD5SHA1; on TLS 1.2 it keeps SHA384.
			SignatureHashAlgorithm prf = protocol >= TlsProtocol.TLS12 ? suite._prfHashAlgorithm : SignatureHashAlgorithm.MD5SHA1;
			// Builds a new instance rather than changing the table entry, since every caller
			// shares Suites. All fields except protocol and PRF hash are copied unchanged.
			return new TlsCipher(suite._cipherAlgorithm, suite._macAlgorithm, suite._cipherMode, suite._blockSize, suite._keySize, suite._keyMaterialSize, suite._exportKeySize, suite._ivSize, suite._macSize, suite._authTagSize, protocol, suite._keyExchangeAlgorithm, suite._id, prf);
		}

		/// <summary>
		/// Gets the TlsCipherSuite flag of a suite id, or None for an unknown one.
		/// </summary>
		public static TlsCipherSuite GetSuite(TlsCipherSuiteId id)
		{
			// The table check runs first, so an id missing from Suites gives None even when
			// TlsCipherSuite has a member with the same name.
			if (Find(id) == null)
				return TlsCipherSuite.None;

			TlsCipherSuite suite;
			// Matching is by member name, and Enum.TryParse is case-sensitive by default, so the
			// names must be identical. Because Find succeeded, id is a named table member and
			// ToString yields its name, not a number.
			if (!Enum.TryParse(id.ToString(), out suite))
				return TlsCipherSuite.None;
			return suite;
		}

		/// <summary>
		/// Gets the suite id of a single TlsCipherSuite flag, or NULL for an unknown one.
		/// </summary>
		public static TlsCipherSuiteId GetSuiteId(TlsCipherSuite suite)
		{
			// This is the reverse name match. The Find check also returns NULL for a name that
			// parses but has no table entry.
			TlsCipherSuiteId id;
			if (!Enum.TryParse(suite.ToString(), out id) || Find(id) == null)
				return TlsCipherSuiteId.NULL;
			return id;
		}

		/// <summary>
		/// Lists the suites of a set in preference order: first those named in the order list, in
		/// its order, then the rest in table order.
		/// </summary>
		public static ICollection<TlsCipherSuite> OrderSuites(TlsCipherSuite suites, ICollection<TlsCipherSuite> order)
		{
			// The result list. The Contains checks against it keep each flag only once.
			List<TlsCipherSuite> list = new List<TlsCipherSuite>();
			// With a null order list, the result follows table order only.
			if (order != null)
			{
				foreach (TlsCipherSuite item in order)
				{
					// The test (suites & item) == item requires every bit of the item to be in the
					// set. None is excluded explicitly, because None & suites equals None and
					// would otherwise pass. Example: with suites = A|B|C and order = [C, X, C], X
					// is outside the set and the second C is a duplicate, so this loop yields [C].
					// Items from order are not checked against the table.
					if (item != TlsCipherSuite.None && (suites & item) == item && !list.Contains(item))
						list.Add(item);
				}
			}
			// The rest come in table order. Continuing the example, A and B follow in the order
			// they appear in Suites. A flag in the set that is neither in order nor in the table
			// never appears in the result.
			foreach (TlsCipher cipher in Suites)
			{
				// For a table id with no TlsCipherSuite counterpart, GetSuite returns None, and
				// the check below skips it.
				TlsCipherSuite item = GetSuite(cipher._id);
				if (item != TlsCipherSuite.None && (suites & item) == item && !list.Contains(item))
					list.Add(item);
			}
			return list;
		}

		/// <summary>
		/// Gets the display name of a protocol version.
		/// </summary>
		public static string GetProtocolName(TlsProtocol protocol)
		{
			// The protocol is cast to NamedGroup because GetProtocolVersionDisplay takes that
			// parameter type. Its numeric value passes through unchanged.
			return TlsValues.GetProtocolVersionDisplay((NamedGroup)protocol);
		}

		/// <summary>
		/// Linear scan of Suites. GetCipher, GetSuite and GetSuiteId use it, and OrderSuites calls
		/// it once per table entry through GetSuite. Returns null for an unknown id, and each
		/// caller turns that into its own failure value or exception.
		/// </summary>
		private static TlsCipher Find(TlsCipherSuiteId id)
		{
			foreach (TlsCipher cipher in Suites)
			{
				if (cipher._id == id)
					return cipher;
			}
			return null;
		}
	}
}
