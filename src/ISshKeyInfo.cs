/*
 * A stored key with a fingerprint, a comment and its private key.
 */
using Rebex.Net;

internal interface ISshKeyInfo
{
	string Fingerprint
	{
		get;
	}

	string GetComment();

	SshPrivateKey GetPrivateKey();
}
