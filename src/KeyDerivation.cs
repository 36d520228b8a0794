/*
 * Parses a reply under the type SSH_MSG_KEX_DH_GEX_REPLY, handing that type to the base
 * constructor along with the buffer.
 */
using System.Text;
using Rebex.Net.Protocols.Ssh.Packets;

internal class KeyDerivation : KeyExchangeReplyMessage
{
	public KeyDerivation(byte[] buffer, int offset, int length, Encoding currentEncoding) : base(buffer, offset, length, SshPacketType.SSH_MSG_KEX_DH_GEX_REPLY, currentEncoding)
	{
	}
}
