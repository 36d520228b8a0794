using System;

/// <summary>
/// Flags of PFXImportCertStore (crypt32.dll); the values are the Windows PKCS12_* constants.
/// </summary>
[Flags]
internal enum PfxImportFlags : uint
{
	PreferCngKeyStorage = 0x100,
	AlwaysCngKeyStorage = 0x200,
	NoPersistKey = 0x8000,
}
