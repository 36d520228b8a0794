/*
 * Judges a user's sign-in: it checks whether the service is allowed and the key acceptable,
 * authenticates by key, password or keyboard-interactive, and changes passwords.
 */
using Rebex.Net;

internal interface ISshKeyHandler
{
	bool IsServiceAllowed();

	bool IsKeyAcceptable(SshPublicKey publicKey);

	ISshKeyStore Authenticate();

	KeyExchangeSettings Authenticate(SshPublicKey publicKey);

	KeyExchangeSettings Authenticate(string password);

	ISshKeyEnumerator CreateKeyboardInteractive();

	bool ChangePassword(string oldPassword, string newPassword);

	string[] GetAuthenticationMethods();
}
