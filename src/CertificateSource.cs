using System;

/// <summary>
/// Creates the own key pair for a key-exchange group.
/// </summary>
internal interface CertificateSource : IDisposable
{
	PrivateKeyHandle LoadPrivateKey(ExtensionType2 group);
}
