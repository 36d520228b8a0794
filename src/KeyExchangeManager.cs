/*
 * Drives one side of SSH algorithm negotiation and key exchange. StartExchange negotiates each
 * algorithm from the two KEXINIT packets, creates the chosen exchange method and primes it with
 * the transcript. HandleMessage feeds exchange messages to that method until it reports
 * completion. CompleteKeyExchange then derives keys, sends NEWKEYS and switches outgoing
 * protection, and the peer's NEWKEYS later switches incoming protection. The role decides which
 * negotiated direction is outgoing. StartExchange must precede HandleMessage, because the exchange
 * object and the staged incoming transform are set there.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Rebex;
using Rebex.Net.Protocols.Ssh.Packets;

internal class KeyExchangeManager
{
	/// <summary>
	/// Packet types 30 through 49 inclusive form the key-exchange-method range; HandleMessage
	/// passes only these to the exchange object.
	/// </summary>
	private const int FirstKexMessage = 30;

	private const int LastKexMessage = 49;

	private readonly IAlgorithmRegistry registry;

	private readonly SshTransport transport;

	private readonly RequestKind role;

	private byte[] clientIdentity;

	private byte[] serverIdentity;

	private byte[] serverKexInit;

	private byte[] clientKexInit;

	private string outgoingDescription;

	private string incomingDescription;

	private CipherDescriptor clientToServerCipher;

	private CipherDescriptor serverToClientCipher;

	private HashComputer2 clientToServerMac;

	private HashComputer2 serverToClientMac;

	private int clientToServerMacKeyLength;

	private int serverToClientMacKeyLength;

	private string clientToServerCompression;

	private string serverToClientCompression;

	private KeyExchangeBase keyExchange;

	private HashComputer2 kexHash;

	private bool newKeysSent;

	/// <summary>
	/// Set when the peer announced a guessed first exchange packet and the guess does not match, so
	/// that one packet is dropped.
	/// </summary>
	private bool ignoreNextKexPacket;

	/// <summary>
	/// Incoming MAC, transform and compression are prepared in CompleteKeyExchange but held back
	/// until the peer's NEWKEYS arrives.
	/// </summary>
	private HashComputer2 incomingMac;

	private ICryptoTransform incomingTransform;

	private string incomingCompression;

	private byte[] exchangeHash;

	/// <summary>
	/// Null until an exchange has completed, then the hash of the most recent exchange.
	/// </summary>
	public byte[] SessionIdentifier => exchangeHash;

	public KeyExchangeManager(IAlgorithmRegistry registry, SshTransport transport, RequestKind role)
	{
		this.registry = registry;
		this.transport = transport;
		this.role = role;
	}

	public KexInitPacket GetAlgorithmLists()
	{
		string[] keyExchangeAlgorithms = registry.GetKeyExchangeAlgorithms();
		string[] hostKeyAlgorithms = registry.GetHostKeyAlgorithms();
		string[] encryptionAlgorithms = registry.GetEncryptionAlgorithms();
		string[] macAlgorithms = registry.GetMacAlgorithms();
		string[] compressionAlgorithms = registry.GetCompressionAlgorithms();
		return new KexInitPacket(keyExchangeAlgorithms, hostKeyAlgorithms, encryptionAlgorithms, macAlgorithms, compressionAlgorithms);
	}

	public void StartExchange(byte[] localIdentity, byte[] remoteIdentity, KexInitPacket localKexInit, KexInitPacket remoteKexInit)
	{
		KexInitPacket clientInit;
		KexInitPacket serverInit;
		// Local and remote values are mapped so the client and server fields hold those roles'
		// values whichever side this is.
		if (role == RequestKind.Server)
		{
			clientIdentity = remoteIdentity;
			serverIdentity = localIdentity;
			clientInit = remoteKexInit;
			serverInit = localKexInit;
		}
		else
		{
			clientIdentity = localIdentity;
			serverIdentity = remoteIdentity;
			clientInit = localKexInit;
			serverInit = remoteKexInit;
		}
		// Both KEXINIT packets are serialized here because the exchange hash needs their exact
		// bytes.
		BinaryBuffer buffer = new BinaryBuffer();
		buffer.Accept(serverInit);
		serverKexInit = buffer.ToArray();
		buffer.Clear();
		buffer.Accept(clientInit);
		clientKexInit = buffer.ToArray();
		buffer.Clear();
		// Every negotiation runs on the server's list against the client's, whichever side this
		// is.
		string kexAlgorithm = serverInit.NegotiateKeyExchange(clientInit);
		string hostKeyAlgorithm = serverInit.NegotiateServerHostKey(clientInit);
		if (hostKeyAlgorithm != null && kexAlgorithm != null)
		{
			keyExchange = transport.CreateServerIdentity(kexAlgorithm, hostKeyAlgorithm);
		}
		string clientToServerEncryption = serverInit.NegotiateEncryptionClientToServer(clientInit);
		string serverToClientEncryption = serverInit.NegotiateEncryptionServerToClient(clientInit);
		string clientToServerMacName = serverInit.NegotiateMacClientToServer(clientInit);
		string serverToClientMacName = serverInit.NegotiateMacServerToClient(clientInit);
		// The flag is true for the direction this side sends in: client-to-server when acting as
		// client, server-to-client when acting as server.
		clientToServerCipher = registry.CreateCipher(clientToServerEncryption, role != RequestKind.Server);
		serverToClientCipher = registry.CreateCipher(serverToClientEncryption, role == RequestKind.Server);
		clientToServerMac = registry.CreateMac(clientToServerMacName, out clientToServerMacKeyLength);
		serverToClientMac = registry.CreateMac(serverToClientMacName, out serverToClientMacKeyLength);
		clientToServerCompression = serverInit.NegotiateCompressionClientToServer(clientInit);
		serverToClientCompression = serverInit.NegotiateCompressionServerToClient(clientInit);
		// All negotiations run before any result is checked; the first null, in the order host
		// key, exchange method, cipher, MAC, compression, decides the failure message.
		if (hostKeyAlgorithm == null)
		{
			throw new ProtocolException(true, true, SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(117368));
		}
		if (kexAlgorithm == null || keyExchange == null)
		{
			throw new ProtocolException(true, true, SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(117273));
		}
		if (clientToServerCipher == null || serverToClientCipher == null)
		{
			throw new ProtocolException(true, true, SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(117302));
		}
		if (clientToServerMac == null || serverToClientMac == null)
		{
			throw new ProtocolException(true, true, SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(117465));
		}
		if (clientToServerCompression == null || serverToClientCompression == null)
		{
			throw new ProtocolException(true, true, SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(117503));
		}
		// Only the remote side's announcement matters: if it said a guessed packet follows and the
		// exchange or host-key algorithm differs between the lists, HandleMessage skips that
		// packet.
		bool guessWrong = serverInit.KeyExchangeAlgorithm != clientInit.KeyExchangeAlgorithm || serverInit.ServerHostKeyAlgorithm != clientInit.ServerHostKeyAlgorithm;
		ignoreNextKexPacket = remoteKexInit.FirstKexPacketFollows && guessWrong;
		kexHash = registry.CreateKeyExchangeHash(kexAlgorithm);
		if (kexHash == null)
		{
			throw new ProtocolException(isProtocolError: false, SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(117405));
		}
		// These cipher-and-MAC descriptions per direction are used only in debug log messages.
		string serverToClientDescription = StringUtilities.Format(StringLookup.GetString(117438), new object[2] { serverToClientEncryption, serverToClientMacName });
		string clientToServerDescription = StringUtilities.Format(StringLookup.GetString(117438), new object[2] { clientToServerEncryption, clientToServerMacName });
		if (role == RequestKind.Server)
		{
			outgoingDescription = serverToClientDescription;
			incomingDescription = clientToServerDescription;
		}
		else
		{
			outgoingDescription = clientToServerDescription;
			incomingDescription = serverToClientDescription;
		}
		transport.LogFormat(LogLevel.Debug, StringLookup.GetString(117430), new object[2] { kexAlgorithm, hostKeyAlgorithm });
		keyExchange.Initialize(kexHash, clientIdentity, serverIdentity, clientKexInit, serverKexInit);
	}

	private void CompleteKeyExchange()
	{
		// The shared secret is reduced to its minimal signed encoding before it feeds key
		// derivation.
		byte[] sharedSecret = ByteArrayUtilities.ToMinimalSigned(keyExchange.SharedSecret);
		exchangeHash = keyExchange.ExchangeHash;
		byte[] sessionId = transport.SessionId;
		// When the transport has no session id yet, this exchange hash is used in its place.
		if (sessionId == null)
		{
			sessionId = exchangeHash;
		}
		KeyStream keyStream = new KeyStream(kexHash.Algorithm, sharedSecret);
		KeyDerivation2 derivation = new KeyDerivation2(keyStream, exchangeHash, sessionId);
		// Letters A to F derive both IVs, both cipher keys and both MAC keys in turn, each of the
		// length its algorithm needs.
		clientToServerCipher.SetIv(derivation.DeriveKey('A', clientToServerCipher.IvLength));
		serverToClientCipher.SetIv(derivation.DeriveKey('B', serverToClientCipher.IvLength));
		clientToServerCipher.SetKey(derivation.DeriveKey('C', clientToServerCipher.KeyLength));
		serverToClientCipher.SetKey(derivation.DeriveKey('D', serverToClientCipher.KeyLength));
		clientToServerMac.SetKey(derivation.DeriveKey('E', clientToServerMacKeyLength));
		serverToClientMac.SetKey(derivation.DeriveKey('F', serverToClientMacKeyLength));
		HashComputer2 outgoingMac;
		CipherDescriptor outgoingCipher;
		CipherDescriptor incomingCipher;
		HashComputer2 nextIncomingMac;
		string outgoingCompression;
		string nextIncomingCompression;
		if (role == RequestKind.Server)
		{
			outgoingCompression = serverToClientCompression;
			nextIncomingCompression = clientToServerCompression;
			outgoingCipher = serverToClientCipher;
			incomingCipher = clientToServerCipher;
			outgoingMac = serverToClientMac;
			nextIncomingMac = clientToServerMac;
		}
		else
		{
			outgoingCompression = clientToServerCompression;
			nextIncomingCompression = serverToClientCompression;
			outgoingCipher = clientToServerCipher;
			incomingCipher = serverToClientCipher;
			outgoingMac = clientToServerMac;
			nextIncomingMac = serverToClientMac;
		}
		// NEWKEYS is sent before the outbound transform is pushed, so it still goes out under the
		// old protection, and later packets use the new keys.
		NewKeysPacket newKeys = new NewKeysPacket();
		transport.SendPacket(newKeys);
		IKeyAgreement compression = registry.CreateCompression(outgoingCompression);
		transport.PushOutboundTransform(outgoingMac, outgoingCipher.CreateTransform(), compression);
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(StringUtilities.Format(StringLookup.GetString(117578), new object[1] { outgoingDescription }));
		if (compression != null)
		{
			stringBuilder.Append(StringUtilities.Format(StringLookup.GetString(117617), new object[1] { outgoingCompression }));
		}
		stringBuilder.Append('.');
		transport.Log(LogLevel.Debug, stringBuilder.ToString());
		// The incoming side is only staged here; it is switched when HandleMessage sees the peer's
		// NEWKEYS.
		incomingMac = nextIncomingMac;
		incomingTransform = incomingCipher.CreateTransform();
		incomingCompression = nextIncomingCompression;
		// From here on, exchange-range messages fall through to the protocol error, while NEWKEYS
		// is accepted.
		newKeysSent = true;
	}

	internal void HandleMessage(SshPacketType packetType, BinaryBuffer buffer)
	{
		try
		{
			if (packetType == SshPacketType.SSH_MSG_NEWKEYS)
			{
				// A NEWKEYS arriving before this side has sent its own falls through to the
				// protocol error at the end.
				if (newKeysSent)
				{
					// Parsed and discarded.
					new NewKeysPacket(buffer);
					IKeyAgreement compression = registry.CreateCompression(incomingCompression);
					transport.PushInboundTransform(incomingMac, incomingTransform, compression);
					StringBuilder stringBuilder = new StringBuilder();
					stringBuilder.Append(StringUtilities.Format(StringLookup.GetString(117531), new object[1] { incomingDescription }));
					if (compression != null)
					{
						stringBuilder.Append(StringUtilities.Format(StringLookup.GetString(117617), new object[1] { incomingCompression }));
					}
					stringBuilder.Append('.');
					transport.Log(LogLevel.Debug, stringBuilder.ToString());
					return;
				}
			}
			else if (!newKeysSent && (int)packetType >= FirstKexMessage && (int)packetType <= LastKexMessage)
			{
				// One packet is consumed unprocessed, then the flag clears.
				if (ignoreNextKexPacket)
				{
					ignoreNextKexPacket = false;
				}
				else if (!keyExchange.ProcessMessage(packetType, buffer))
				{
					CompleteKeyExchange();
				}
				return;
			}
		}
		catch (ProtocolException innerException)
		{
			// Protocol exceptions are rewrapped as they are, while any other failure becomes a
			// KeyExchangeFailed disconnect.
			throw new ProtocolException(innerException);
		}
		catch (Exception innerException2)
		{
			throw new ProtocolException(isProtocolError: false, SshDisconnectReason.KeyExchangeFailed, StringLookup.GetString(117506), innerException2);
		}
		// Reached for an early NEWKEYS, an exchange-range message after NEWKEYS was sent, or any
		// other type; this throw is outside the try, so it is not rewrapped.
		throw new ProtocolException(isProtocolError: true, SshDisconnectReason.ProtocolError, StringLookup.GetString(116871));
	}
}
