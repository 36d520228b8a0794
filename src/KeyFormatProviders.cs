/// <summary>
/// Creates four key codec objects once, when the class is first used, and hands the same instances
/// to every caller through read-only properties: RsaKeyBlobEncoder as the primary formatter,
/// DsaKeyCodec and DsaBcryptKeyCodec as the alternate and fallback, and RsaPublicBlobCodec as
/// SignatureKeyFormatter.
/// </summary>
internal static class KeyFormatProviders {
	private static readonly IKeyCodec primaryKeyFormatter = new RsaKeyBlobEncoder();
	private static readonly IKeyCodec alternateKeyFormatter = new DsaKeyCodec();
	private static readonly IKeyCodec fallbackKeyFormatter = new DsaBcryptKeyCodec();
	private static readonly IPublicKeyCodec signatureKeyFormatter = new RsaPublicBlobCodec();

	public static IKeyCodec PrimaryKeyFormatter { get { return primaryKeyFormatter; } }
	public static IKeyCodec AlternateKeyFormatter { get { return alternateKeyFormatter; } }
	public static IKeyCodec FallbackKeyFormatter { get { return fallbackKeyFormatter; } }
	public static IPublicKeyCodec SignatureKeyFormatter { get { return signatureKeyFormatter; } }
}
