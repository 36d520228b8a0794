/*
 * Checks numeric TLS values against fixed accepted sets, turns them into display strings, and
 * builds a TlsCipher description from a negotiated suite, version and group. Each validator throws
 * Tls13IllegalParameterException for any value outside its set, with a message built from one
 * shared resource template (55842) and the raw value. Each name getter fetches a resource string
 * by integer key through StringLookup. For values it does not know, a getter returns either a
 * shared fallback string (22950) or the number formatted by FormatValue. Every member is static
 * and keeps no state, so calls need no particular order.
 */
using System;
using Rebex.Net;
using Rebex.Security.Certificates;

/// <summary>
/// Must stay a top-level, non-generic static class, because ToAlertDescription is declared as an
/// extension method and C# allows extension methods only in such classes.
/// </summary>
internal static class TlsValues
{
	/// <summary>
	/// Passing size 0 reaches the default branch of the overload below, which uses the same
	/// template as size 2. So the protocol-version getters format unknown versions exactly as width
	/// 2 would.
	/// </summary>
	private static string FormatValue(int value)
	{
		return FormatValue(value, 0);
	}

	/// <summary>
	/// The size picks one of four format templates. Callers in this class pass 1 for the one-byte
	/// alert code and 2 for 16-bit values. Any size outside 1 to 4, including 0, falls back to the
	/// size-2 template.
	/// </summary>
	private static string FormatValue(int value, int size)
	{
		switch (size)
		{
		case 1:
			return StringUtilities.Format(StringLookup.GetString(55837), value);
		case 2:
			return StringUtilities.Format(StringLookup.GetString(55828), value);
		case 3:
			return StringUtilities.Format(StringLookup.GetString(55819), value);
		case 4:
			return StringUtilities.Format(StringLookup.GetString(55810), value);
		default:
			return StringUtilities.Format(StringLookup.GetString(55828), value);
		}
	}

	/// <summary>
	/// Only algorithm, mode, key size, protocol and key exchange depend on the input. The key size
	/// is passed for both of its argument slots, and every other argument is a fixed constant: no
	/// MAC, zeros, suite id NULL and MD5.
	/// </summary>
	public static TlsCipher CreateTlsCipher(NamedGroup protocolVersion, ExtensionType2 namedGroup, SignatureScheme cipherSuite)
	{
		// These defaults stay in place for any suite not listed below, so an unknown suite yields
		// a cipher with key size 0 instead of an exception. ValidateCipherSuite accepts exactly
		// the five suites handled in this switch.
		TlsBulkCipherAlgorithm blockCipherAlgorithm = default(TlsBulkCipherAlgorithm);
		TlsBulkCipherMode blockCipherMode = default(TlsBulkCipherMode);
		int keySize = 0;
		switch (cipherSuite)
		{
		// Suite 4867 uses a 32-byte, or 256-bit, key.
		case (SignatureScheme)4867:
			blockCipherAlgorithm = TlsBulkCipherAlgorithm.Chacha20Poly1305;
			blockCipherMode = TlsBulkCipherMode.GCM;
			keySize = 32;
			break;
		// Suite 4865 uses AES with a 16-byte, or 128-bit, key. Suite 4866 below differs only in
		// its 32-byte key.
		case (SignatureScheme)4865:
			blockCipherAlgorithm = TlsBulkCipherAlgorithm.AES;
			blockCipherMode = TlsBulkCipherMode.GCM;
			keySize = 16;
			break;
		case (SignatureScheme)4866:
			blockCipherAlgorithm = TlsBulkCipherAlgorithm.AES;
			blockCipherMode = TlsBulkCipherMode.GCM;
			keySize = 32;
			break;
		// Suites 4868 and 4869 set only the algorithm and the 16-byte key, so blockCipherMode
		// keeps its default value.
		case (SignatureScheme)4868:
			blockCipherAlgorithm = TlsBulkCipherAlgorithm.AES;
			keySize = 16;
			break;
		case (SignatureScheme)4869:
			blockCipherAlgorithm = TlsBulkCipherAlgorithm.AES;
			keySize = 16;
			break;
		}
		// Neither helper throws. An unknown version or group comes back as the None member of its
		// enum and is passed into the cipher as is.
		TlsProtocol protocol = GetProtocol(protocolVersion);
		TlsKeyExchangeAlgorithm keyExchangeAlgorithm = GetKeyExchangeAlgorithm(namedGroup);
		return new TlsCipher(blockCipherAlgorithm, TlsMacAlgorithm.None, blockCipherMode, 0, keySize, keySize, 0, 0, 0, 0, protocol, keyExchangeAlgorithm, TlsCipherSuiteId.NULL, SignatureHashAlgorithm.MD5);
	}

	/// <summary>
	/// Groups 23, 24, 25 and 29 map to ECDHE, and groups 256 to 260 map to key-exchange value 8.
	/// Any other value returns None.
	/// </summary>
	private static TlsKeyExchangeAlgorithm GetKeyExchangeAlgorithm(ExtensionType2 namedGroup)
	{
		switch (namedGroup)
		{
		case (ExtensionType2)23:
		case (ExtensionType2)24:
		case (ExtensionType2)25:
		case (ExtensionType2)29:
			return TlsKeyExchangeAlgorithm.ECDHE;
		case (ExtensionType2)256:
		case (ExtensionType2)257:
		case (ExtensionType2)258:
		case (ExtensionType2)259:
		case (ExtensionType2)260:
			// Value 8 has no named member in the code shown, so it is produced by casting.
			return (TlsKeyExchangeAlgorithm)8;
		default:
			return TlsKeyExchangeAlgorithm.None;
		}
	}

	/// <summary>
	/// The four consecutive values 769 to 772 map in order to TLS10 through TLS13. For example, 771
	/// gives TLS12, and anything else gives None.
	/// </summary>
	private static TlsProtocol GetProtocol(NamedGroup protocolVersion)
	{
		return protocolVersion switch
		{
			(NamedGroup)769 => TlsProtocol.TLS10, 
			(NamedGroup)770 => TlsProtocol.TLS11, 
			(NamedGroup)771 => TlsProtocol.TLS12, 
			(NamedGroup)772 => TlsProtocol.TLS13, 
			_ => TlsProtocol.None, 
		};
	}

	/// <summary>
	/// Extension method that turns a certificate alert into an alert code. Values 42 to 45 and 48
	/// keep the same number. Negative values -1 and -2, and any value not listed, become 46, while
	/// -3 becomes 43. For example, alert 45 gives code 45 and alert 47 gives code 46. Every code
	/// this method returns is one that ValidateAlertDescription accepts.
	/// </summary>
	public static AlertCode ToAlertDescription(this CertificateAlert alert)
	{
		switch (alert)
		{
		case (CertificateAlert)42:
			return (AlertCode)42;
		case (CertificateAlert)43:
			return (AlertCode)43;
		case (CertificateAlert)44:
			return (AlertCode)44;
		case (CertificateAlert)45:
			return (AlertCode)45;
		case (CertificateAlert)48:
			return (AlertCode)48;
		// Value 0 has no alert code and throws, so callers must exclude it before converting.
		case (CertificateAlert)0:
			throw new InvalidOperationException(StringLookup.GetString(55865));
		case (CertificateAlert)(-2):
			return (AlertCode)46;
		case (CertificateAlert)(-1):
			return (AlertCode)46;
		case (CertificateAlert)(-3):
			return (AlertCode)43;
		default:
			return (AlertCode)46;
		}
	}

	/// <summary>
	/// Accepts groups 23, 24, 25, 29 and 30, plus 256 to 260. The outer default passes every other
	/// value to the inner switch, and the break after that switch leaves the outer one once an
	/// inner case has accepted the value.
	/// </summary>
	public static void ValidateNamedGroup(ExtensionType2 namedGroup)
	{
		switch (namedGroup)
		{
		default:
			switch (namedGroup)
			{
			case (ExtensionType2)256:
			case (ExtensionType2)257:
			case (ExtensionType2)258:
			case (ExtensionType2)259:
			case (ExtensionType2)260:
				break;
			default:
				throw new Tls13IllegalParameterException(StringUtilities.Format(StringLookup.GetString(55842), namedGroup));
			}
			break;
		case (ExtensionType2)23:
		case (ExtensionType2)24:
		case (ExtensionType2)25:
		case (ExtensionType2)29:
		case (ExtensionType2)30:
			break;
		}
	}

	/// <summary>
	/// Accepts exactly the 27 codes that GetAlertDescriptionText names one by one. So any code that
	/// passes here gets its own text rather than the numeric fallback.
	/// </summary>
	public static void ValidateAlertDescription(AlertCode description)
	{
		switch (description)
		{
		case (AlertCode)0:
		case (AlertCode)10:
		case (AlertCode)20:
		case (AlertCode)22:
		case (AlertCode)40:
		case (AlertCode)42:
		case (AlertCode)43:
		case (AlertCode)44:
		case (AlertCode)45:
		case (AlertCode)46:
		case (AlertCode)47:
		case (AlertCode)48:
		case (AlertCode)49:
		case (AlertCode)50:
		case (AlertCode)51:
		case (AlertCode)70:
		case (AlertCode)71:
		case (AlertCode)80:
		case (AlertCode)86:
		case (AlertCode)90:
		case (AlertCode)109:
		case (AlertCode)110:
		case (AlertCode)112:
		case (AlertCode)113:
		case (AlertCode)115:
		case (AlertCode)116:
		case (AlertCode)120:
			break;
		default:
			throw new Tls13IllegalParameterException(StringUtilities.Format(StringLookup.GetString(55842), description));
		}
	}

	/// <summary>
	/// Despite the parameter's enum type, this accepts only values 1 and 2, the same two that
	/// GetHeartbeatMessageTypeName names.
	/// </summary>
	public static void ValidateHeartbeatMessageType(TlsAlertLevel messageType)
	{
		switch (messageType)
		{
		default:
			throw new Tls13IllegalParameterException(StringUtilities.Format(StringLookup.GetString(55842), messageType));
		case (TlsAlertLevel)1:
		case (TlsAlertLevel)2:
			break;
		}
	}

	/// <summary>
	/// Delegates to IsKnownContentType so the throwing check and the boolean check share one set of
	/// values, 20 to 23.
	/// </summary>
	public static void ValidateContentType(AlertLevel contentType)
	{
		if (!IsKnownContentType(contentType))
		{
			throw new Tls13IllegalParameterException(StringUtilities.Format(StringLookup.GetString(55842), contentType));
		}
	}

	/// <summary>
	/// GetContentTypeName names exactly these four values, so a true result here always has a
	/// specific name.
	/// </summary>
	public static bool IsKnownContentType(AlertLevel contentType)
	{
		switch (contentType)
		{
		default:
			return false;
		case (AlertLevel)20:
		case (AlertLevel)21:
		case (AlertLevel)22:
		case (AlertLevel)23:
			return true;
		}
	}

	/// <summary>
	/// Returns true for 22 named extension types. The two values that GetExtensionName handles
	/// through a numeric cast, 11 and 65281, are not among them.
	/// </summary>
	public static bool IsHandshakeExtension(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType)
	{
		switch (extensionType)
		{
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.MaxFragmentLength:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.UseSrtp:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Heartbeat:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignedCertificateTimestamp:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ClientCertificateType:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerCertificateType:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Padding:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Cookie:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PskKeyExchangeModes:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.CertificateAuthorities:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.OidFilters:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PostHandshakeAuth:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithmsCert:
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare:
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// Accepts 16 values: 513, 515, 1025, 1027, 1281, 1283, 1537, 1539 and 2052 to 2059. These are
	/// exactly the values GetSignatureSchemeName names.
	/// </summary>
	public static void ValidateSignatureScheme(CipherSuite scheme)
	{
		switch (scheme)
		{
		case (CipherSuite)513:
		case (CipherSuite)515:
		case (CipherSuite)1025:
		case (CipherSuite)1027:
		case (CipherSuite)1281:
		case (CipherSuite)1283:
		case (CipherSuite)1537:
		case (CipherSuite)1539:
		case (CipherSuite)2052:
		case (CipherSuite)2053:
		case (CipherSuite)2054:
		case (CipherSuite)2055:
		case (CipherSuite)2056:
		case (CipherSuite)2057:
		case (CipherSuite)2058:
		case (CipherSuite)2059:
			break;
		default:
			throw new Tls13IllegalParameterException(StringUtilities.Format(StringLookup.GetString(55842), scheme));
		}
	}

	/// <summary>
	/// Accepts 14 values, the same set that GetHandshakeTypeName names individually. Values such as
	/// 3 or 6 are rejected here, and in the name getter they receive the generic fallback.
	/// </summary>
	public static void ValidateHandshakeType(RecordType handshakeType)
	{
		switch (handshakeType)
		{
		case (RecordType)1:
		case (RecordType)2:
		case (RecordType)4:
		case (RecordType)5:
		case (RecordType)8:
		case (RecordType)11:
		case (RecordType)13:
		case (RecordType)15:
		case (RecordType)20:
		case (RecordType)24:
		case (RecordType)111:
		case (RecordType)112:
		case (RecordType)113:
		case (RecordType)254:
			break;
		default:
			throw new Tls13IllegalParameterException(StringUtilities.Format(StringLookup.GetString(55842), handshakeType));
		}
	}

	/// <summary>
	/// Only values 0 and 1 are accepted, matching the two names in GetCertificateTypeName.
	/// </summary>
	internal static void ValidateCertificateType(CompressionMode certificateType)
	{
		switch (certificateType)
		{
		default:
			throw new Tls13IllegalParameterException(StringUtilities.Format(StringLookup.GetString(55842), certificateType));
		case (CompressionMode)0:
		case (CompressionMode)1:
			break;
		}
	}

	/// <summary>
	/// Accepts 4865 to 4869, the same five suites that CreateTlsCipher, GetCipherSuiteName and
	/// GetCipherSuiteHashName handle.
	/// </summary>
	internal static void ValidateCipherSuite(SignatureScheme cipherSuite)
	{
		switch (cipherSuite)
		{
		default:
			throw new Tls13IllegalParameterException(StringUtilities.Format(StringLookup.GetString(55842), cipherSuite));
		case (SignatureScheme)4865:
		case (SignatureScheme)4866:
		case (SignatureScheme)4867:
		case (SignatureScheme)4868:
		case (SignatureScheme)4869:
			break;
		}
	}

	/// <summary>
	/// String 22950 is the fallback that several getters here return for unknown values. Unlike the
	/// numeric fallbacks, it does not include the value.
	/// </summary>
	internal static string GetCertificateTypeName(CompressionMode certificateType)
	{
		return certificateType switch
		{
			(CompressionMode)0 => StringLookup.GetString(56062), 
			(CompressionMode)1 => StringLookup.GetString(56044), 
			_ => StringLookup.GetString(22950), 
		};
	}

	/// <summary>
	/// Values 1 to 24 are resolved by the outer switch. Values 3, 6, 7, 9, 10, 12 and 14 are listed
	/// only to get the fallback string. Everything else reaches the inner switch, where 111 to 113
	/// are cases and 254 is tested by the if. An unknown type never shows its number.
	/// </summary>
	internal static string GetHandshakeTypeName(RecordType handshakeType)
	{
		switch (handshakeType)
		{
		case (RecordType)1:
			return StringLookup.GetString(1964);
		case (RecordType)2:
			return StringLookup.GetString(64);
		case (RecordType)4:
			return StringLookup.GetString(55292);
		case (RecordType)5:
			return StringLookup.GetString(55091);
		case (RecordType)8:
			return StringLookup.GetString(55047);
		case (RecordType)11:
			return StringLookup.GetString(167);
		case (RecordType)13:
			return StringLookup.GetString(329);
		case (RecordType)15:
			return StringLookup.GetString(347);
		case (RecordType)20:
			return StringLookup.GetString(908);
		default:
			switch (handshakeType)
			{
			default:
				if (handshakeType == (RecordType)254)
				{
					return StringLookup.GetString(55964);
				}
				return StringLookup.GetString(22950);
			case (RecordType)111:
				return StringLookup.GetString(55952);
			case (RecordType)112:
				return StringLookup.GetString(55989);
			case (RecordType)113:
				return StringLookup.GetString(56158);
			}
		case (RecordType)3:
		case (RecordType)6:
		case (RecordType)7:
		case (RecordType)9:
		case (RecordType)10:
		case (RecordType)12:
		case (RecordType)14:
			return StringLookup.GetString(22950);
		case (RecordType)24:
			return StringLookup.GetString(55238);
		}
	}

	internal static string GetPointFormatName(CompressionLevel pointFormat)
	{
		return pointFormat switch
		{
			(CompressionLevel)0 => StringLookup.GetString(56146), 
			(CompressionLevel)1 => StringLookup.GetString(32437), 
			_ => StringLookup.GetString(22950), 
		};
	}

	/// <summary>
	/// Resolves in three stages: the outer switch covers 23 to 30, the inner one covers 256 to 260,
	/// and the cast switch covers 26 to 28. Anything left is shown as a number, so 300 gives
	/// FormatValue(300, 2). Values 26 to 28 have names here although ValidateNamedGroup does not
	/// accept them.
	/// </summary>
	internal static string GetNamedGroupName(ExtensionType2 namedGroup)
	{
		switch (namedGroup)
		{
		default:
			switch (namedGroup)
			{
			case (ExtensionType2)256:
				return StringLookup.GetString(56129);
			case (ExtensionType2)257:
				return StringLookup.GetString(56183);
			case (ExtensionType2)258:
				return StringLookup.GetString(56173);
			case (ExtensionType2)259:
				return StringLookup.GetString(56163);
			case (ExtensionType2)260:
				return StringLookup.GetString(56089);
			default:
				// Casting between enum types keeps the numeric value, so this switch only compares
				// the number against 26, 27 and 28.
				switch ((ErrorSubcode)namedGroup)
				{
				case (ErrorSubcode)26:
					return StringLookup.GetString(56079);
				case (ErrorSubcode)27:
					return StringLookup.GetString(56127);
				case (ErrorSubcode)28:
					return StringLookup.GetString(56111);
				default:
					return FormatValue((ushort)namedGroup, 2);
				}
			}
		case (ExtensionType2)23:
			return StringLookup.GetString(60634);
		case (ExtensionType2)24:
			return StringLookup.GetString(60624);
		case (ExtensionType2)25:
			return StringLookup.GetString(60614);
		case (ExtensionType2)29:
			return StringLookup.GetString(56141);
		case (ExtensionType2)30:
			return StringLookup.GetString(56134);
		}
	}

	/// <summary>
	/// An unknown suite is shown as its 16-bit number through the width-2 template, so 4870 gives
	/// FormatValue(4870, 2).
	/// </summary>
	internal static string GetCipherSuiteName(SignatureScheme cipherSuite)
	{
		return cipherSuite switch
		{
			(SignatureScheme)4865 => StringLookup.GetString(58520), 
			(SignatureScheme)4866 => StringLookup.GetString(58497), 
			(SignatureScheme)4867 => StringLookup.GetString(58538), 
			(SignatureScheme)4868 => StringLookup.GetString(56287), 
			(SignatureScheme)4869 => StringLookup.GetString(56264), 
			_ => FormatValue((ushort)cipherSuite, 2), 
		};
	}

	/// <summary>
	/// Unlike GetCipherSuiteName, an unknown suite here gets the shared fallback string, not its
	/// number.
	/// </summary>
	internal static string GetCipherSuiteHashName(SignatureScheme cipherSuite)
	{
		return cipherSuite switch
		{
			(SignatureScheme)4865 => StringLookup.GetString(56303), 
			(SignatureScheme)4866 => StringLookup.GetString(56198), 
			(SignatureScheme)4867 => StringLookup.GetString(42077), 
			(SignatureScheme)4868 => StringLookup.GetString(42051), 
			(SignatureScheme)4869 => StringLookup.GetString(42010), 
			_ => StringLookup.GetString(22950), 
		};
	}

	/// <summary>
	/// An unknown version goes through the one-argument FormatValue, which means size 0 and, in
	/// effect, the width-2 template.
	/// </summary>
	internal static string GetProtocolVersionName(NamedGroup protocolVersion)
	{
		return protocolVersion switch
		{
			(NamedGroup)769 => StringLookup.GetString(42031), 
			(NamedGroup)770 => StringLookup.GetString(42023), 
			(NamedGroup)771 => StringLookup.GetString(42207), 
			(NamedGroup)772 => StringLookup.GetString(42199), 
			_ => FormatValue((ushort)protocolVersion), 
		};
	}

	/// <summary>
	/// An unknown version is formatted first and then placed into template 42191. So 768 gives
	/// Format(42191 text, FormatValue(768)).
	/// </summary>
	internal static string GetProtocolVersionDisplay(NamedGroup protocolVersion)
	{
		return protocolVersion switch
		{
			(NamedGroup)769 => StringLookup.GetString(2471), 
			(NamedGroup)770 => StringLookup.GetString(2479), 
			(NamedGroup)771 => StringLookup.GetString(2487), 
			(NamedGroup)772 => StringLookup.GetString(2495), 
			_ => StringUtilities.Format(StringLookup.GetString(42191), FormatValue((ushort)protocolVersion)), 
		};
	}

	/// <summary>
	/// Only methods 0, 1 and 2 have names, and the rest get the shared fallback.
	/// </summary>
	internal static string GetCompressionMethodName(ProtocolFlag compressionMethod)
	{
		return compressionMethod switch
		{
			(ProtocolFlag)0 => StringLookup.GetString(42183), 
			(ProtocolFlag)1 => StringLookup.GetString(42178), 
			(ProtocolFlag)2 => StringLookup.GetString(42234), 
			_ => StringLookup.GetString(22950), 
		};
	}

	/// <summary>
	/// An unknown scheme falls back to its 16-bit number through the width-2 template, mirroring
	/// the set that ValidateSignatureScheme accepts.
	/// </summary>
	internal static string GetSignatureSchemeName(CipherSuite scheme)
	{
		return scheme switch
		{
			(CipherSuite)1025 => StringLookup.GetString(42221), 
			(CipherSuite)1027 => StringLookup.GetString(42170), 
			(CipherSuite)513 => StringLookup.GetString(42482), 
			(CipherSuite)515 => StringLookup.GetString(42467), 
			(CipherSuite)1281 => StringLookup.GetString(42140), 
			(CipherSuite)1283 => StringLookup.GetString(42147), 
			(CipherSuite)1537 => StringLookup.GetString(42123), 
			(CipherSuite)1539 => StringLookup.GetString(42316), 
			(CipherSuite)2052 => StringLookup.GetString(42357), 
			(CipherSuite)2053 => StringLookup.GetString(42337), 
			(CipherSuite)2054 => StringLookup.GetString(42253), 
			(CipherSuite)2055 => StringLookup.GetString(42297), 
			(CipherSuite)2056 => StringLookup.GetString(42289), 
			(CipherSuite)2057 => StringLookup.GetString(42283), 
			(CipherSuite)2058 => StringLookup.GetString(42456), 
			(CipherSuite)2059 => StringLookup.GetString(42437), 
			_ => FormatValue((ushort)scheme, 2), 
		};
	}

	/// <summary>
	/// Named extension types return their own strings. The default block handles values 11 and
	/// 65281 by number and formats every other value through the width-2 template.
	/// SignatureAlgorithmsCert has no case of its own here, so it also goes to the default block.
	/// </summary>
	internal static string GetExtensionName(Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType extensionType)
	{
		switch (extensionType)
		{
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerName:
			return StringLookup.GetString(42392);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.MaxFragmentLength:
			return StringLookup.GetString(42381);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.StatusRequest:
			return StringLookup.GetString(42427);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups:
			return StringLookup.GetString(42413);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignatureAlgorithms:
			return StringLookup.GetString(42589);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.UseSrtp:
			return StringLookup.GetString(42569);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Heartbeat:
			return StringLookup.GetString(42561);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ApplicationLayerProtocolNegotiation:
			return StringLookup.GetString(42615);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SignedCertificateTimestamp:
			return StringLookup.GetString(42515);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ClientCertificateType:
			return StringLookup.GetString(42552);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.ServerCertificateType:
			return StringLookup.GetString(42530);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Padding:
			return StringLookup.GetString(42700);
		default:
		{
			// Casting to ExtensionType3 keeps the number, so the tests below compare raw values 11
			// and 65281.
			ExtensionType3 legacyType = (ExtensionType3)extensionType;
			if (legacyType != (ExtensionType3)11)
			{
				if (legacyType == (ExtensionType3)65281)
				{
					return StringLookup.GetString(42868);
				}
				return FormatValue((ushort)extensionType, 2);
			}
			return StringLookup.GetString(42819);
		}
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PreSharedKey:
			return StringLookup.GetString(42747);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.EarlyData:
			return StringLookup.GetString(42734);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedVersions:
			return StringLookup.GetString(42724);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.Cookie:
			return StringLookup.GetString(42642);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PskKeyExchangeModes:
			return StringLookup.GetString(42635);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.CertificateAuthorities:
			return StringLookup.GetString(42679);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.OidFilters:
			return StringLookup.GetString(42656);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.PostHandshakeAuth:
			return StringLookup.GetString(42837);
		case Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.KeyShare:
			return StringLookup.GetString(42692);
		}
	}

	/// <summary>
	/// Each of the 27 codes accepted by ValidateAlertDescription has its own string. Any other code
	/// is narrowed to a byte and formatted with the size-1 template, then wrapped in template
	/// 42939, so code 121 gives Format(42939 text, FormatValue(121, 1)).
	/// </summary>
	internal static string GetAlertDescriptionText(AlertCode description)
	{
		switch (description)
		{
		case (AlertCode)0:
			return StringLookup.GetString(2574);
		case (AlertCode)10:
			return StringLookup.GetString(2562);
		case (AlertCode)20:
			return StringLookup.GetString(2608);
		case (AlertCode)22:
			return StringLookup.GetString(2770);
		case (AlertCode)40:
			return StringLookup.GetString(2798);
		case (AlertCode)42:
			return StringLookup.GetString(2703);
		case (AlertCode)43:
			return StringLookup.GetString(2688);
		case (AlertCode)44:
			return StringLookup.GetString(2729);
		case (AlertCode)45:
			return StringLookup.GetString(2902);
		case (AlertCode)46:
			return StringLookup.GetString(2883);
		case (AlertCode)47:
			return StringLookup.GetString(2928);
		case (AlertCode)48:
			return StringLookup.GetString(2847);
		case (AlertCode)49:
			return StringLookup.GetString(2837);
		case (AlertCode)50:
			return StringLookup.GetString(2824);
		case (AlertCode)51:
			return StringLookup.GetString(2876);
		case (AlertCode)70:
			return StringLookup.GetString(3037);
		case (AlertCode)71:
			return StringLookup.GetString(3021);
		case (AlertCode)80:
			return StringLookup.GetString(3064);
		case (AlertCode)86:
			return StringLookup.GetString(42850);
		case (AlertCode)90:
			return StringLookup.GetString(3050);
		case (AlertCode)109:
			return StringLookup.GetString(42764);
		case (AlertCode)110:
			return StringLookup.GetString(42811);
		case (AlertCode)112:
			return StringLookup.GetString(42790);
		case (AlertCode)113:
			return StringLookup.GetString(42965);
		case (AlertCode)115:
			return StringLookup.GetString(43000);
		case (AlertCode)116:
			return StringLookup.GetString(42981);
		case (AlertCode)120:
			return StringLookup.GetString(42897);
		default:
			return StringUtilities.Format(StringLookup.GetString(42939), FormatValue((byte)description, 1));
		}
	}

	/// <summary>
	/// Names the two values that ValidateHeartbeatMessageType accepts, and everything else gets the
	/// shared fallback.
	/// </summary>
	internal static string GetHeartbeatMessageTypeName(TlsAlertLevel messageType)
	{
		return messageType switch
		{
			(TlsAlertLevel)1 => StringLookup.GetString(42927), 
			(TlsAlertLevel)2 => StringLookup.GetString(42919), 
			_ => StringLookup.GetString(22950), 
		};
	}

	/// <summary>
	/// Takes AlertLevel3, a separate enum from the AlertLevel used for content types. Only values 1
	/// and 2 have names.
	/// </summary>
	internal static string GetAlertLevelName(AlertLevel3 level)
	{
		return level switch
		{
			(AlertLevel3)1 => StringLookup.GetString(42913), 
			(AlertLevel3)2 => StringLookup.GetString(41051), 
			_ => StringLookup.GetString(22950), 
		};
	}

	internal static string GetContentTypeName(AlertLevel contentType)
	{
		return contentType switch
		{
			(AlertLevel)20 => StringLookup.GetString(3152), 
			(AlertLevel)21 => StringLookup.GetString(795), 
			(AlertLevel)22 => StringLookup.GetString(55257), 
			(AlertLevel)23 => StringLookup.GetString(41044), 
			_ => StringLookup.GetString(22950), 
		};
	}

	/// <summary>
	/// Covers the same groups as ValidateNamedGroup, but with a separate set of strings from
	/// GetNamedGroupName. Unlike that getter, it has no special case for 26 to 28. An unknown group
	/// is formatted with the width-2 template and wrapped in template 42939, the same wrapper used
	/// for unknown alert codes, so 300 gives Format(42939 text, FormatValue(300, 2)).
	/// </summary>
	internal static string GetNamedGroupDisplayName(ExtensionType2 namedGroup)
	{
		switch (namedGroup)
		{
		case (ExtensionType2)23:
			return StringLookup.GetString(41028);
		case (ExtensionType2)24:
			return StringLookup.GetString(41072);
		case (ExtensionType2)25:
			return StringLookup.GetString(40988);
		case (ExtensionType2)29:
			return StringLookup.GetString(40968);
		case (ExtensionType2)30:
			return StringLookup.GetString(41015);
		default:
			switch (namedGroup)
			{
			case (ExtensionType2)256:
				return StringLookup.GetString(41000);
			case (ExtensionType2)257:
				return StringLookup.GetString(41157);
			case (ExtensionType2)258:
				return StringLookup.GetString(41186);
			case (ExtensionType2)259:
				return StringLookup.GetString(41151);
			case (ExtensionType2)260:
				return StringLookup.GetString(41308);
			default:
				return StringUtilities.Format(StringLookup.GetString(42939), FormatValue((ushort)namedGroup, 2));
			}
		}
	}
}
