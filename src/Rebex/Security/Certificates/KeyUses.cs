using System;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Key usage bits of the X.509 keyUsage extension. The first byte of the bit string is the
	/// low byte (digitalSignature is its top bit); decipherOnly is the top bit of the second byte.
	/// </summary>
	[Flags]
	public enum KeyUses
	{
		DigitalSignature = 0x80,
		NonRepudiation = 0x40,
		KeyEncipherment = 0x20,
		DataEncipherment = 0x10,
		KeyAgreement = 0x08,
		KeyCertSign = 0x04,
		CrlSign = 0x02,
		EncipherOnly = 0x01,
		DecipherOnly = 0x8000,
	}
}
