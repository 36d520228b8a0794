using Rebex.Net;

/// <summary>
/// Per-connection authentication. It checks keys and passwords and says which methods are allowed.
/// </summary>
internal interface ISshKeyHandler
{
	bool IsAuthenticated();

	bool AcceptsKey(SshPublicKey publicKey);

	ISshKeyStore Authenticate();

	KeyExchangeSettings Authenticate(SshPublicKey publicKey);

	KeyExchangeSettings Authenticate(string password);

	/// <summary>
	/// Drives keyboard-interactive prompts through ISshKeyEnumerator.
	/// </summary>
	ISshKeyEnumerator GetKeyEnumerator();

	bool CheckPassword(string userName, string password);

	string[] GetAllowedMethods();
}
