/*
 * Holds what every key-exchange method needs for its exchange hash: the hash algorithm, both
 * identification strings and both KEXINIT payloads. Initialize must be called before
 * ProcessMessage, since the hash computations read these fields.
 */
using Rebex.Net.Protocols.Ssh.Packets;

internal abstract class KeyExchangeBase
{
	protected HashComputer2 Hash;

	protected byte[] ClientIdentity;

	protected byte[] ServerIdentity;

	protected byte[] ClientKexInit;

	protected byte[] ServerKexInit;

	public abstract byte[] SharedSecret { get; }

	public abstract byte[] ExchangeHash { get; }

	public abstract bool ProcessMessage(SshPacketType packetType, BinaryBuffer buffer);

	public virtual void Initialize(HashComputer2 hash, byte[] clientIdentity, byte[] serverIdentity, byte[] clientKexInit, byte[] serverKexInit)
	{
		Hash = hash;
		ClientIdentity = clientIdentity;
		ServerIdentity = serverIdentity;
		ClientKexInit = clientKexInit;
		ServerKexInit = serverKexInit;
	}
}
