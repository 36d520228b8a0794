/*
 * Base for host-key checks that decide whether a presented public key is accepted.
 */
using Rebex.Net;

internal abstract class HostKeyVerifier
{
	public abstract bool VerifyHostKey(SshPublicKey key);

	protected HostKeyVerifier()
	{
	}
}
