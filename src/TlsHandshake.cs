/*
 * Drives the TLS/SSL handshake for one connection on either side, choosing client or server logic
 * from Parameters.Entity. OnCloseNotify starts a handshake: the client sends a ClientHello, and
 * the server checks its certificate and, on renegotiation, sends HelloRequest. Each received
 * handshake record goes through ProcessHandshakeMessage to ProcessClientMessage or
 * ProcessServerMessage, which advance state held in fields such as the hello messages, key
 * material and certificates. Handshake messages are appended to the _handshakeMessages transcript,
 * from which the CertificateVerify and Finished hashes are computed. Sessions are kept in the
 * TlsSession cache for resumption, and Finished verify data is kept across handshakes for
 * renegotiation_info checks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// Overrides the base's handshake, alert and close-notify hooks, and uses the base's record
/// sending, flushing, ReadCipher/WriteCipher and version members to act on each step.
/// </summary>
internal class TlsHandshake : TlsConnectionBase
{
	// cipher suites that can be offered with SSL 3.0
	private const TlsCipherSuite Ssl30CipherSuites = TlsCipherSuite.RSA_EXPORT_WITH_RC4_40_MD5 | TlsCipherSuite.RSA_WITH_RC4_128_MD5 | TlsCipherSuite.RSA_WITH_RC4_128_SHA | TlsCipherSuite.RSA_EXPORT_WITH_RC2_CBC_40_MD5 | TlsCipherSuite.RSA_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.RSA_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.DH_anon_WITH_RC4_128_MD5 | TlsCipherSuite.DH_anon_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DH_anon_WITH_DES_CBC_SHA;

	// cipher suites based on elliptic curves
	private const TlsCipherSuite EllipticCurveCipherSuites = TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_RC4_128_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_RC4_128_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256;

	// cipher suites authenticated by RSA certificates
	private const TlsCipherSuite RsaSignedCipherSuites = TlsCipherSuite.RSA_EXPORT_WITH_RC4_40_MD5 | TlsCipherSuite.RSA_WITH_RC4_128_MD5 | TlsCipherSuite.RSA_WITH_RC4_128_SHA | TlsCipherSuite.RSA_EXPORT_WITH_RC2_CBC_40_MD5 | TlsCipherSuite.RSA_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.RSA_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.RSA_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_RSA_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_RSA_WITH_RC4_128_SHA | TlsCipherSuite.RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.DHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_RSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256 | TlsCipherSuite.DHE_RSA_WITH_CHACHA20_POLY1305_SHA256;

	// cipher suites authenticated by DSS certificates
	private const TlsCipherSuite DssSignedCipherSuites = TlsCipherSuite.DHE_DSS_EXPORT_WITH_DES40_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA | TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_DES_CBC_SHA | TlsCipherSuite.DHE_DSS_EXPORT1024_WITH_RC4_56_SHA | TlsCipherSuite.DHE_DSS_WITH_RC4_128_SHA | TlsCipherSuite.DHE_DSS_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_CBC_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.DHE_DSS_WITH_AES_256_GCM_SHA384;

	// cipher suites authenticated by ECDSA certificates
	private const TlsCipherSuite EcdsaSignedCipherSuites = TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_CBC_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_3DES_EDE_CBC_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_RC4_128_SHA | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256 | TlsCipherSuite.ECDHE_ECDSA_WITH_AES_256_GCM_SHA384 | TlsCipherSuite.ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256;

	// mask that removes cipher suites only usable with TLS 1.2
	private const TlsCipherSuite PreTls12CipherSuiteMask = (TlsCipherSuite)(-873694767181987841L);

	// mask that removes cipher suites based on elliptic curves
	private const TlsCipherSuite NonEllipticCurveCipherSuiteMask = (TlsCipherSuite)(-296960497402511361L);

	/// <summary>
	/// The owning TLS socket, used for debug notifications and passed as AdapterSocket to the
	/// certificate verifier and the certificate request handler.
	/// </summary>
	private TlsSocket2 _socket;
	/// <summary>
	/// Running transcript of handshake bytes. The server recreates it at each ClientHello and the
	/// client in OnCloseNotify; both set it to null once Finished is processed.
	/// </summary>
	private MemoryStream _handshakeMessages;
	/// <summary>
	/// Cipher, hello randoms and master secret for the current handshake; the source of
	/// ReadCipher/WriteCipher and of the Finished and CertificateVerify hashes.
	/// </summary>
	private TlsKeyMaterial _keyMaterial;
	/// <summary>
	/// True when the handshake reuses a cached master secret, which reverses who sends
	/// ChangeCipherSpec and Finished first.
	/// </summary>
	private bool _resuming;
	private TlsSession _session;
	/// <summary>
	/// Set after the first Finished exchange; it makes OnCloseNotify keep the negotiated version
	/// and makes a first renegotiation_info seen afterwards fatal.
	/// </summary>
	private bool _handshakeCompleted;
	/// <summary>
	/// Decided only on the first handshake, from ConfigHandler.DisableRenegotiationInfo, and left
	/// unchanged by renegotiations.
	/// </summary>
	private bool _renegotiationInfoEnabled;
	/// <summary>
	/// Becomes true the first time the peer sends renegotiation_info; after that, every handshake
	/// must carry the extension with the right verify data.
	/// </summary>
	private bool _secureRenegotiation;
	/// <summary>
	/// Verify data from the latest Finished messages, kept after the handshake so that a
	/// renegotiation can echo it in renegotiation_info.
	/// </summary>
	private byte[] _clientVerifyData;
	private byte[] _serverVerifyData;
	private ClientHello2 _clientHello;
	private ServerHello2 _serverHello;
	private CertificateMessage2 _serverCertificate;
	private ServerKeyExchangeMessage _serverKeyExchange;
	private CertificateRequestMessage _certificateRequest;
	private ServerHelloDoneMessage _serverHelloDone;
	private CertificateMessage2 _clientCertificate;
	private ClientKeyExchangeMessage _clientKeyExchange;
	/// <summary>
	/// Ephemeral key (DH, ECDH or temporary RSA) that the server creates at ClientHello and uses at
	/// ClientKeyExchange, where it is disposed.
	/// </summary>
	private DiffieHellmanHelper _keyExchange;
	/// <summary>
	/// Set from the curve parameters at ClientHello and read at ClientKeyExchange to decide whether
	/// leading zeros are stripped from the ECDH secret.
	/// </summary>
	private bool _trimSharedSecret;
	/// <summary>
	/// Assigned only when the Finished exchange completes, so null means no finished handshake;
	/// SessionIdText and GetSession test it.
	/// </summary>
	private TlsCipher _cipher;
	/// <summary>
	/// Host name used both to check the server certificate and as the SNI value sent in
	/// ClientHello.
	/// </summary>
	private string _serverName;

	public byte[] SessionId
	{
		// Reads the ServerHello directly, so it must only be read after a ServerHello has been
		// sent or received.
		get { return _serverHello.SessionId; }
	}

	public string SessionIdText
	{
		get
		{
			// Null until a handshake has completed, and null when the server gave an empty session
			// id; otherwise the id in the same encoding the session cache uses as its key.
			if (_cipher == null)
				return null;

			if (_serverHello == null)
				return null;

			if (_serverHello.SessionId.Length == 0)
				return null;

			return TlsSession.ToBase64Id(_serverHello.SessionId);
		}
	}

	/// <summary>
	/// Retrieves the negotiated session (if any).
	/// </summary>
	/// <returns>Negotiated session or null.</returns>
	public TlsSession GetSession()
	{
		// Same preconditions as SessionIdText: without a completed handshake or with an empty
		// server session id there is nothing that could be resumed, so no session is returned.
		if (_cipher == null)
			return null;

		if (_serverHello == null)
			return null;

		if (_serverHello.SessionId.Length == 0)
			return null;

		// Built once from the negotiated id, master secret and both certificates, then reused by
		// later calls; after a resumption _session already holds the cached session.
		if (_session == null)
		{
			string id = TlsSession.ToBase64Id(_serverHello.SessionId);
			_session = new TlsSession(id, _serverHello.SessionId, _keyMaterial.MasterSecret, _serverCertificate, _clientCertificate);
		}
		return _session;
	}

	/// <summary>
	/// Gets the selected cipher.
	/// </summary>
	public TlsCipher Cipher
	{
		get { return _cipher; }
	}

	/// <summary>
	/// Gets the certificate chain presented by the server, or null.
	/// </summary>
	public CertificateChain ServerCertificateChain
	{
		get
		{
			// The field is read once into a local, so the null check and the access see the same
			// message.
			CertificateMessage2 certificate = _serverCertificate;
			if (certificate == null)
				return null;
			return certificate.Certificates;
		}
	}

	/// <summary>
	/// Gets the certificate chain presented by the client, or null.
	/// </summary>
	public CertificateChain ClientCertificateChain
	{
		get
		{
			CertificateMessage2 certificate = _clientCertificate;
			if (certificate == null)
				return null;
			return certificate.Certificates;
		}
	}

	public TlsHandshake(TlsSocket2 socket, ISocket innerSocket, TlsSettings settings, string serverName)
		: base(socket, innerSocket, settings)
	{
		_socket = socket;
		// An explicit ServerName in the settings takes precedence over the name the caller
		// connected with.
		_serverName = settings.ServerName ?? serverName;
		// Each new handshake object first purges expired entries from the shared session cache.
		TlsSession.RemoveExpired();
	}

	/// <summary>
	/// Runs the configured CertificateVerifier over a peer chain and turns any result other than
	/// Accept into a TlsException that carries a TLS alert. The server passes a null serverName
	/// when it checks a client chain.
	/// </summary>
	private void ValidateCertificate(string serverName, CertificateChain chain)
	{
		CertificateAlert result;
		try
		{
			// Only the leaf subject is logged; an empty chain is still passed to the verifier.
			if (chain.Count > 0)
			{
				string side = Parameters.Entity == KeyUsage.Client ? StringLookup.GetString(21616) : StringLookup.GetString(14950);
				LogFormat(LogLevel.Debug, StringLookup.GetString(5178), new object[] { side, chain[0].GetSubjectName() });
			}

			result = Parameters.CertificateVerifier.Verify(_socket.AdapterSocket, serverName, chain);
		}
		catch (Exception ex)
		{
			// A verifier that throws fails the handshake: the exception is logged and wrapped,
			// with no specific certificate alert.
			LogFormat(LogLevel.Debug, StringLookup.GetString(5335), new object[] { ex });
			throw new TlsException(StringLookup.GetString(5362), ex);
		}

		LogFormat(LogLevel.Debug, StringLookup.GetString(5251), new object[] { result });

		// Accept is the only result that lets the handshake continue.
		if (result == CertificateAlert.Accept)
			return;

		// determine the appropriate alert and message
		AlertCode alert = (AlertCode)(byte)result;
		string message;
		// The alert starts as the result value cast to a byte. BadCertificate,
		// UnsupportedCertificate, CertificateRevoked and CertificateExpired keep that cast value;
		// the other cases below replace it.
		switch (result)
		{
			case CertificateAlert.BadCertificate:
				message = StringLookup.GetString(5470);
				break;

			case CertificateAlert.UnsupportedCertificate:
				message = StringLookup.GetString(5577);
				break;

			case CertificateAlert.CertificateRevoked:
				message = StringLookup.GetString(5566);
				break;

			case CertificateAlert.CertificateExpired:
				message = StringLookup.GetString(5751);
				break;

			case CertificateAlert.InvalidSignature:
				message = StringLookup.GetString(5679);
				alert = AlertCode.BadCertificate;
				break;

			case CertificateAlert.UnknownCa:
				message = StringLookup.GetString(5857);
				// With version 768 (SSL 3.0, as in ProcessClientMessage's version switch) the cast
				// value is replaced by CertificateUnknown; other versions keep it.
				if (_serverHello.Version == 768)
					alert = AlertCode.CertificateUnknown;
				break;

			case CertificateAlert.HostnameMismatch:
				{
					// The message names the certificate's common name and the expected name; a
					// fixed text is used when the chain is empty or the leaf has no common name.
					string commonName = null;
					if (chain.Count > 0)
						commonName = chain[0].GetCommonName();
					if (commonName == null)
						commonName = StringLookup.GetString(5956);
					message = StringUtilities.Format(StringLookup.GetString(6014), new object[] { commonName, serverName });
					alert = AlertCode.CertificateUnknown;
				}
				break;

			case CertificateAlert.RevocationUnknown:
				message = StringLookup.GetString(6143);
				alert = AlertCode.CertificateUnknown;
				break;

			case CertificateAlert.InvalidChain:
				message = StringLookup.GetString(6017);
				alert = AlertCode.CertificateUnknown;
				break;

			default:
				message = StringLookup.GetString(4215);
				alert = AlertCode.CertificateUnknown;
				break;
		}

		throw new TlsException(alert, message);
	}

	/// <summary>
	/// Parses one handshake message and routes it by the side this connection plays. The cipher
	/// from an earlier ServerHello is passed to the parser, null before any ServerHello exists, and
	/// a message the parser cannot build raises an UnexpectedMessage alert.
	/// </summary>
	protected override void ProcessHandshakeMessage(byte[] buffer, int offset, int count)
	{
		ServerHello2 serverHello = _serverHello;
		TlsCipher cipher = serverHello != null ? serverHello.Cipher : null;

		HandshakeMessage3 message = HandshakeMessage3.Parse(buffer, offset, count, ProtocolVersion, cipher);
		if (message == null)
			throw new TlsException(AlertCode.UnexpectedMessage, StringLookup.GetString(4754));

		if (Parameters.Entity == KeyUsage.Client)
			ProcessClientMessage(buffer, offset, count, message);
		else
			ProcessServerMessage(buffer, offset, count, message);
	}

	// handles handshake messages received by the server
	private void ProcessServerMessage(byte[] buffer, int offset, int count, HandshakeMessage3 message)
	{
		// Set only for CertificateVerify: a view of the transcript as it stood before that
		// message, because the client signs the transcript up to, but not including, its own
		// CertificateVerify.
		MemoryStream handshakeSnapshot = null;

		// update the handshake transcript
		switch (message.HandshakeType)
		{
			case TlsContentType2.HelloRequest:
				break;

			case TlsContentType2.ClientHello:
				// A ClientHello always starts a new transcript, on a first handshake and on a
				// renegotiation alike.
				_handshakeMessages = new MemoryStream();
				WriteHandshakeBytes(buffer, offset, count);
				break;

			case TlsContentType2.CertificateVerify:
				// Wraps the transcript's buffer up to its current length without writing to it.
				// The CertificateVerify bytes are then added to the live transcript, so the
				// Finished hashes still cover them.
				handshakeSnapshot = new MemoryStream(_handshakeMessages.GetBuffer(), 0, (int)_handshakeMessages.Length, false, true);
				WriteHandshakeBytes(buffer, offset, count);
				break;

			// Finished is added later, and only when this side must send its own Finished over a
			// transcript that includes the client's.
			case TlsContentType2.Finished:
				break;

			default:
				WriteHandshakeBytes(buffer, offset, count);
				break;
		}

		switch (message.HandshakeType)
		{
			case TlsContentType2.HelloRequest:
				// A HelloRequest received by a server is only logged and otherwise ignored.
				_socket.NotifyDebugWithData(TlsDebugEventType.HelloRequest, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
				return;

			case TlsContentType2.ClientHello:
				{
					_clientHello = (ClientHello2)message;
					_socket.NotifyDebugWithData(TlsDebugEventType.ClientHello, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);

					// check for cached session
					byte[] sessionId = null;
					// Resumption needs a non-empty client session id that is still in the cache;
					// any other id leads to a fresh session with a new id.
					_resuming = false;
					if (_clientHello.SessionId.Length > 0)
					{
						string cachedId = TlsSession.ToBase64Id(_clientHello.SessionId);
						_session = TlsSession.GetSession(cachedId);
						if (_session != null)
						{
							_resuming = true;
							sessionId = _session.IdBytes;
							_socket.NotifyDebug(TlsDebugEventType.ResumingCachedSession, ProxyType2.None, TlsDebugLevel.Info);
						}
					}

					// new session - generate a unique session id
					if (sessionId == null)
					{
						// 32 random bytes are drawn until their encoded id is not in the cache.
						// The check and AddPlaceholder run under CacheLock, so no other handshake
						// holding the lock can take the same id between the check and the
						// reservation.
						sessionId = new byte[32];
						while (true)
						{
							ByteUtils.FillRandom(sessionId, 0, 32);
							string newId = TlsSession.ToBase64Id(sessionId);
							lock (TlsSession.CacheLock)
							{
								if (!TlsSession.ContainsSession(newId))
								{
									TlsSession.AddPlaceholder(newId);
									break;
								}
							}
						}
					}

					// The reply carries renegotiation_info only once secure renegotiation is in
					// force. ProcessRenegotiationInfo both checks the client's extension and may
					// switch that mode on, so it must run before the test; on a first handshake
					// both verify-data arrays are null and the empty form is written.
					BinaryBuffer extensions = new BinaryBuffer();
					if (_renegotiationInfoEnabled)
					{
						ProcessRenegotiationInfo(KeyUsage.Server);
						if (_secureRenegotiation)
							WriteRenegotiationInfo(extensions, _clientVerifyData, _serverVerifyData);
					}

					// send server hello
					_serverHello = new ServerHello2(Parameters, _clientHello, sessionId, extensions.ToArray());
					// Records use the negotiated version from here on.
					version = _serverHello.Version;
					// SendFragment also appends this ServerHello to the transcript.
					SendFragment(_serverHello);
					_socket.NotifyDebugWithFragment(TlsDebugEventType.ServerHello, ProxyType2.Sent, TlsDebugLevel.Debug, _serverHello);
					FlushOutgoing();

					// On resumption the server skips certificates and key exchange. It reloads the
					// cached master secret, derives keys from the new randoms, and sends
					// ChangeCipherSpec and Finished right after ServerHello, then waits for the
					// client's pair.
					if (_resuming)
					{
						// resuming session
						_serverCertificate = _session.ServerCertificate;
						_clientCertificate = _session.ClientCertificate;
						_keyMaterial = new TlsKeyMaterial(_serverHello.Cipher, KeyUsage.Server, _clientHello.Random, _serverHello.Random);
						_keyMaterial.MasterSecret = _session.MasterSecret;
						_keyMaterial.GenerateKeyBlock();
						ReadCipher = _keyMaterial.ReadCipher;
						WriteCipher = _keyMaterial.WriteCipher;

						ChangeCipherSpecFragment changeCipherSpec = new ChangeCipherSpecFragment();
						SendFragment(changeCipherSpec);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.ChangeCipherSpec, ProxyType2.Sent, TlsDebugLevel.Debug, changeCipherSpec);
						FlushOutgoing();

						// send server finished
						byte[] verifyData = _keyMaterial.ComputeFinishedData(_handshakeMessages, KeyUsage.Server);
						// SendFragment appends this Finished to the transcript, so the client's
						// Finished is later checked over a transcript that contains it.
						_serverVerifyData = verifyData;
						FinishedMessage2 serverFinished = new FinishedMessage2(verifyData);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.Finished, ProxyType2.Sent, TlsDebugLevel.Debug, serverFinished);
						SendFragment(serverFinished);
						FlushOutgoing();
						return;
					}

					// DH_anon is the only exchange without a server certificate. For the others,
					// the server sends its own chain, which it takes from
					// Parameters.ClientCertificateChain.
					TlsKeyExchangeAlgorithm keyExchangeAlgorithm = _serverHello.Cipher.KeyExchangeAlgorithm;
					if (keyExchangeAlgorithm != TlsKeyExchangeAlgorithm.DH_anon)
					{
						// send certificate
						_serverCertificate = new CertificateMessage2(Parameters.ClientCertificateChain);
						SendFragment(_serverCertificate);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.Certificate, ProxyType2.Sent, TlsDebugLevel.Debug, _serverCertificate);
						FlushOutgoing();
					}

					// create the server key exchange message
					_keyExchange = null;
					// Plain RSA sends no ServerKeyExchange unless the suite is exportable and the
					// certificate key exceeds ExportKeySize (for example 1024 bits against 512).
					// In that case a temporary RSA key from Parameters.RsaKeyParameters is signed
					// and sent. ProcessClientMessage applies the same test to decide whether it
					// expects this message.
					if (keyExchangeAlgorithm == TlsKeyExchangeAlgorithm.RSA)
					{
						if (_serverHello.Cipher.Exportable && Parameters.ClientCertificateChain[0].GetKeySize() > _serverHello.Cipher.ExportKeySize)
						{
							_keyExchange = new DiffieHellmanHelper();
							_keyExchange.ImportRsa(Parameters.RsaKeyParameters);
							RSAParameters rsaParameters = _keyExchange.ExportPublicKeyInfo().GetRsaParameters();
							_serverKeyExchange = new ServerKeyExchangeMessage(Parameters.ClientCertificateChain[0], rsaParameters, _clientHello.Random, _serverHello.Random, ProtocolVersion);
						}
					}
					else if (keyExchangeAlgorithm == TlsKeyExchangeAlgorithm.ECDHE_RSA || keyExchangeAlgorithm == TlsKeyExchangeAlgorithm.ECDHE_ECDSA)
					{
						// ServerHello2 picks the group; without one no ECDHE key can be made, and
						// the handshake fails with InternalError.
						ErrorSubcode curve = _serverHello.SelectedGroup.GetValueOrDefault(ErrorSubcode.None);
						if (curve == ErrorSubcode.None)
							throw new TlsException(AlertCode.InternalError, StringLookup.GetString(1943));

						TlsEllipticCurve ellipticCurve;
						string curveId;
						string curveName;
						int keyLength;
						bool exactLength;
						// Besides the curve id, this sets _trimSharedSecret, which the
						// ClientKeyExchange case reads to decide whether to strip leading zeros
						// from the raw secret.
						Parameters.TryGetCurveParameters(curve, out ellipticCurve, out curveId, out curveName, out keyLength, out _trimSharedSecret, out exactLength);
						LogFormat(LogLevel.Debug, StringLookup.GetString(4782), new object[] { curveName });

						_keyExchange = new DiffieHellmanHelper();
						_keyExchange.GenerateKeyByCurve(AsymmetricKeyAlgorithmId.ECDH, curveId);
						// The fresh ECDH public key goes into a ServerKeyExchange signed with the
						// leaf certificate and bound to both hello randoms.
						_serverKeyExchange = new ServerKeyExchangeMessage(Parameters.ClientCertificateChain[0], curve, _keyExchange.ExportPublicKeyData(), _clientHello.Random, _serverHello.Random, ProtocolVersion);
					}
					else
					{
						// DHE or DH_anon
						_keyExchange = new DiffieHellmanHelper();
						DiffieHellmanParameters dhParameters = default(DiffieHellmanParameters);
						// Clone gives the key exchange its own copies of the configured P and G,
						// so the settings' arrays are not shared.
						dhParameters.P = (byte[])Parameters.DiffieHellmanGroup.P.Clone();
						dhParameters.G = (byte[])Parameters.DiffieHellmanGroup.G.Clone();
						_keyExchange.ImportDiffieHellman(dhParameters);
						// Y is left-padded with zeros to the full key size by GetPaddedPublicKey.
						dhParameters.Y = GetPaddedPublicKey(_keyExchange);

						// Anonymous DH sends the parameters unsigned, because no certificate was
						// sent to sign them with.
						if (_serverHello.Cipher.KeyExchangeAlgorithm != TlsKeyExchangeAlgorithm.DH_anon)
							_serverKeyExchange = new ServerKeyExchangeMessage(Parameters.ClientCertificateChain[0], dhParameters, _clientHello.Random, _serverHello.Random, ProtocolVersion);
						else
							_serverKeyExchange = new ServerKeyExchangeMessage(dhParameters);
					}

					// Null for plain RSA without an export key, where the client encrypts directly
					// to the certificate key.
					if (_serverKeyExchange != null)
					{
						SendFragment(_serverKeyExchange);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.ServerKeyExchange, ProxyType2.Sent, TlsDebugLevel.Debug, _serverKeyExchange);
						FlushOutgoing();
					}

					// A CertificateRequest goes out whenever a selector other than None is
					// configured. Whether a missing client certificate is fatal is decided later,
					// at ClientKeyExchange, under Require.
					if (Parameters.CertificateSelector != CertificateSelector.None)
					{
						CertificateRequestMessage certificateRequest = new CertificateRequestMessage(Parameters.AcceptableCertificateAuthorities, ProtocolVersion);
						SendFragment(certificateRequest);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.CertificateRequest, ProxyType2.Sent, TlsDebugLevel.Debug, certificateRequest);
						FlushOutgoing();
					}

					// send server hello done
					_serverHelloDone = new ServerHelloDoneMessage();
					SendFragment(_serverHelloDone);
					_socket.NotifyDebugWithFragment(TlsDebugEventType.ServerHelloDone, ProxyType2.Sent, TlsDebugLevel.Debug, _serverHelloDone);
					FlushOutgoing();
					return;
				}

			case TlsContentType2.ServerHello:
				_socket.NotifyDebugWithData(TlsDebugEventType.ServerHello, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
				// Servers never accept a ServerHello.
				throw new TlsException(AlertCode.UnexpectedMessage, StringUtilities.Format(StringLookup.GetString(4987), new object[] { StringLookup.GetString(64) }));

			case TlsContentType2.Certificate:
				_clientCertificate = (CertificateMessage2)message;
				_socket.NotifyDebugWithData(TlsDebugEventType.Certificate, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
				// A client Certificate is accepted only when a CertificateRequest could have been
				// sent, that is, when CertificateSelector is not None.
				if (Parameters.CertificateSelector == CertificateSelector.None)
					throw new TlsException(AlertCode.UnexpectedMessage);

				// an empty certificate message means no certificate
				if (_clientCertificate.Certificates.Count == 0)
					_clientCertificate = null;
				return;

			case TlsContentType2.ClientKeyExchange:
				try
				{
					_clientKeyExchange = (ClientKeyExchangeMessage)message;
					_socket.NotifyDebugWithData(TlsDebugEventType.ClientKeyExchange, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);

					// Under Require, a client that sent no certificate, or an empty one (nulled
					// above), is rejected here, the first point at which its absence is certain.
					if (Parameters.CertificateSelector == CertificateSelector.Require && _clientCertificate == null)
						throw new TlsException(AlertCode.CertificateUnknown);

					// Either calculator is set directly from an ECDH KeyAgreement, or
					// preMasterSecret is found and wrapped in a LegacyMasterSecret further down.
					MasterSecretCalculator calculator = null;
					byte[] preMasterSecret = null;
					TlsKeyExchangeAlgorithm keyExchangeAlgorithm = _serverHello.Cipher.KeyExchangeAlgorithm;
					if (keyExchangeAlgorithm != TlsKeyExchangeAlgorithm.RSA)
					{
						try
						{
							if (keyExchangeAlgorithm == TlsKeyExchangeAlgorithm.ECDHE_RSA || keyExchangeAlgorithm == TlsKeyExchangeAlgorithm.ECDHE_ECDSA)
							{
								byte[] clientPublicKey = _clientKeyExchange.ReadBoolPrefixed(true);
								// TryDecryptRaw returns the raw shared secret when the algorithm
								// exposes it; null means only a derived key agreement is
								// available.
								preMasterSecret = _keyExchange.TryDecryptRaw(clientPublicKey);
								if (preMasterSecret == null)
								{
									// raw shared secret is not available, derive it inside the algorithm
									KeyAgreement agreement = _keyExchange.CreateDigestKey(clientPublicKey);
									calculator = new Tls12MasterSecret(agreement);
								}
								else if (_trimSharedSecret)
								{
									preMasterSecret = ByteArrayUtilities.TrimLeadingZeros(preMasterSecret);
								}
							}
							else
							{
								byte[] clientPublicKey = _clientKeyExchange.ReadBoolPrefixed(false);
								// Null parameters make ComputeSharedSecret return the secret
								// without any group padding.
								preMasterSecret = ComputeSharedSecret(_keyExchange, null, clientPublicKey);
							}
						}
						catch
						{
							// Any failure while reading or agreeing is swallowed. preMasterSecret
							// stays null and is replaced by random bytes below, so the handshake
							// then fails at the Finished check instead of here.
							preMasterSecret = null;
						}
					}
					else
					{
						try
						{
							// No ServerKeyExchange means static RSA, so the certificate's key
							// decrypts; otherwise the temporary export key in _keyExchange does.
							if (_serverKeyExchange == null)
							{
								_clientKeyExchange.DecryptWithCertificate(_serverHello.Version, _serverCertificate.Certificates[0]);
							}
							else
							{
								_clientKeyExchange.DecryptPreMaster(_serverHello.Version, _keyExchange);
								_keyExchange.Dispose();
							}
							preMasterSecret = _clientKeyExchange.PreMasterBytes;
						}
						catch
						{
							preMasterSecret = null;
						}

						if (preMasterSecret != null)
						{
							// An RSA pre-master secret must be exactly 48 bytes; any other length
							// is wiped and treated like a failed decryption.
							if (preMasterSecret.Length != 48)
							{
								Array.Clear(preMasterSecret, 0, preMasterSecret.Length);
								preMasterSecret = null;
							}
							else if ((Parameters.ConfigHandler & ConfigHandler.StrictPreMasterVersion) != 0)
							{
								// With StrictPreMasterVersion, the first two bytes read big-endian
								// must equal the negotiated version (0x03,0x03 gives 771); a
								// mismatch is also wiped and treated as a failure.
								int clientVersion = (preMasterSecret[0] << 8) + preMasterSecret[1];
								if (clientVersion != _serverHello.Version)
								{
									Array.Clear(preMasterSecret, 0, preMasterSecret.Length);
									preMasterSecret = null;
								}
							}
						}
					}

					// When no calculator was set and no secret survived, 48 random bytes are used
					// as the secret, so every failure takes the same route through key derivation.
					if (calculator == null)
					{
						// on failure, continue with a random pre-master secret
						if (preMasterSecret == null)
						{
							preMasterSecret = new byte[48];
							ByteUtils.FillRandom(preMasterSecret, 0, 48);
						}
						calculator = new LegacyMasterSecret(preMasterSecret);
					}

					// Derives the master secret from both hello randoms and installs the resulting
					// read and write ciphers.
					_keyMaterial = new TlsKeyMaterial(_serverHello.Cipher, KeyUsage.Server, _clientHello.Random, _serverHello.Random);
					_keyMaterial.DeriveMasterSecret(calculator);
					_keyMaterial.GenerateKeyBlock();
					ReadCipher = _keyMaterial.ReadCipher;
					WriteCipher = _keyMaterial.WriteCipher;
				}
				finally
				{
					// The ephemeral key is disposed whether derivation succeeded or threw.
					if (_keyExchange != null)
						_keyExchange.Dispose();
				}
				return;

			case TlsContentType2.CertificateVerify:
				{
					_socket.NotifyDebugWithData(TlsDebugEventType.CertificateVerify, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
					CertificateVerify2 certificateVerify = (CertificateVerify2)message;
					// A CertificateVerify without a client certificate is a BadCertificate error.
					if (_clientCertificate == null)
						throw new TlsException(AlertCode.BadCertificate);

					Certificate certificate = _clientCertificate.Certificates[0];
					HashingAlgorithmId hashAlgorithm;
					SignatureHashAlgorithm signatureAlgorithm;
					// The hash and signature algorithms come from the message and the
					// certificate's key type; the hash is computed over the snapshot taken before
					// this message was appended.
					certificateVerify.ResolveHashAlgorithms(certificate.KeyAlgorithm, out hashAlgorithm, out signatureAlgorithm);
					byte[] handshakeHash = _keyMaterial.ComputeHandshakeHash(handshakeSnapshot, hashAlgorithm);
					if (!certificate.VerifyHash(handshakeHash, signatureAlgorithm, certificateVerify.Signature))
						throw new TlsException(AlertCode.BadCertificate);

					// The signature is checked before the chain is validated, and no server name
					// is passed for a client chain.
					ValidateCertificate(null, _clientCertificate.Certificates);
					return;
				}

			case TlsContentType2.Finished:
				{
					FinishedMessage2 finished = (FinishedMessage2)message;
					_socket.NotifyDebugWithData(TlsDebugEventType.Finished, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);

					// received finished without received change cipher spec
					if (ReadCipher != null || PendingReadCipher == ICipher.Passthrough)
						throw new TlsException(AlertCode.UnexpectedMessage, StringLookup.GetString(4895));

					// The client's Finished is checked with the client label against a transcript
					// that does not yet include it.
					byte[] verifyData = _keyMaterial.ComputeFinishedData(_handshakeMessages, KeyUsage.Client);
					_clientVerifyData = verifyData;

					if (!ByteUtils.ByteArrayEquals(verifyData, finished.VerifyData))
						throw new TlsException(AlertCode.DecryptError, StringLookup.GetString(473));

					// On a full handshake the server answers with its own ChangeCipherSpec and
					// Finished; when resuming, it already sent them right after ServerHello.
					if (!_resuming)
					{
						ChangeCipherSpecFragment changeCipherSpec = new ChangeCipherSpecFragment();
						SendFragment(changeCipherSpec);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.ChangeCipherSpec, ProxyType2.Sent, TlsDebugLevel.Debug, changeCipherSpec);
						FlushOutgoing();

						// send server finished
						WriteHandshakeBytes(buffer, offset, count);
						verifyData = _keyMaterial.ComputeFinishedData(_handshakeMessages, KeyUsage.Server);
						_serverVerifyData = verifyData;
						finished = new FinishedMessage2(verifyData);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.Finished, ProxyType2.Sent, TlsDebugLevel.Debug, finished);
						SendFragment(finished);
						FlushOutgoing();
					}

					// The transcript is released; a renegotiation starts a new one at the next
					// ClientHello.
					_handshakeMessages = null;
					_cipher = _keyMaterial.Cipher;
					// Empty records are used only for CBC ciphers at version 769 (TLS 1.0) or
					// below, and only unless DisableEmptyRecords is set; a CBC suite at 771 turns
					// them off.
					emptyRecordRequired = (Parameters.ConfigHandler & ConfigHandler.DisableEmptyRecords) == 0 && _keyMaterial.Cipher.Cbc && !(_serverHello.Version > 769);

					// store the new session
					if (!_resuming && (Parameters.ConfigHandler & ConfigHandler.DisableSessionCache) == 0)
					{
						// Only full handshakes are cached, and only when DisableSessionCache is
						// clear; the id was reserved with a placeholder at ClientHello.
						lock (TlsSession.CacheLock)
						{
							string id = TlsSession.ToBase64Id(_serverHello.SessionId);
							TlsSession.StoreSession(id, new TlsSession(id, _serverHello.SessionId, _keyMaterial.MasterSecret, _serverCertificate, _clientCertificate));
						}
					}

					_handshakeCompleted = true;
					// OnHandshakeCompleted runs only after _cipher, the session cache and
					// _handshakeCompleted are updated.
					OnHandshakeCompleted();
					return;
				}

			default:
				// Unknown handshake types are logged and otherwise ignored, but they were still
				// added to the transcript above.
				_socket.NotifyDebugWithData(TlsDebugEventType.UnknownHandshakeMessage, ProxyType2.Received, TlsDebugLevel.Info, buffer, offset, count);
				return;
		}
	}

	// handles handshake messages received by the client
	private void ProcessClientMessage(byte[] buffer, int offset, int count, HandshakeMessage3 message)
	{
		// update the handshake transcript
		if (message.HandshakeType != TlsContentType2.HelloRequest && message.HandshakeType != TlsContentType2.Finished)
			WriteHandshakeBytes(buffer, offset, count);

		// Every message other than HelloRequest and Finished is already in the transcript here, so
		// the hashes below include the message being handled.
		switch (message.HandshakeType)
		{
			case TlsContentType2.HelloRequest:
				_socket.NotifyDebugWithData(TlsDebugEventType.HelloRequest, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
				// A HelloRequest from the server starts a new client handshake through
				// OnCloseNotify, which sends a fresh ClientHello if TryBeginHandshake allows it.
				OnCloseNotify();
				return;

			case TlsContentType2.ClientHello:
				_socket.NotifyDebugWithData(TlsDebugEventType.ClientHello, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
				// Clients never accept a ClientHello.
				throw new TlsException(AlertCode.UnexpectedMessage, StringUtilities.Format(StringLookup.GetString(5084), new object[] { StringLookup.GetString(1964) }));

			case TlsContentType2.ServerHello:
				{
					_serverHello = (ServerHello2)message;
					_socket.NotifyDebugWithData(TlsDebugEventType.ServerHello, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);

					// Equal versions only log the cipher; version was already set from the
					// ClientHello in OnCloseNotify.
					if (_serverHello.Version == _clientHello.Version)
					{
						LogFormat(LogLevel.Info, StringLookup.GetString(5056), new object[] { _serverHello.Cipher });
					}
					else
					{
						LogFormat(LogLevel.Info, StringLookup.GetString(5103), new object[] { TlsCipher.GetProtocolName((TlsProtocol)_clientHello.Version), TlsCipher.GetProtocolName((TlsProtocol)_serverHello.Version) });

						// A server may answer with a lower version than the one offered, never a
						// higher one.
						if (_serverHello.Version > _clientHello.Version)
							throw new TlsException(TlsAlertLevel.Fatal, AlertCode.ProtocolVersion, StringLookup.GetString(5055), null);

						// The lower version must be enabled in the settings: 768 is SSL 3.0, 769
						// TLS 1.0, 770 TLS 1.1 and 771 TLS 1.2, and any other number is rejected.
						// Offering 771 and getting 769 is allowed only if TLS10 is set.
						TlsVersion allowedVersions = Parameters.GetEffectiveVersion();
						bool allowed = false;
						switch (_serverHello.Version)
						{
							case 768:
								if ((allowedVersions & TlsVersion.SSL30) != 0)
									allowed = true;
								break;

							case 769:
								if ((allowedVersions & TlsVersion.TLS10) != 0)
									allowed = true;
								break;

							case 770:
								if ((allowedVersions & TlsVersion.TLS11) != 0)
									allowed = true;
								break;

							case 771:
								if ((allowedVersions & TlsVersion.TLS12) != 0)
									allowed = true;
								break;

							default:
								throw new TlsException(TlsAlertLevel.Fatal, AlertCode.ProtocolVersion, StringLookup.GetString(7264), null);
						}

						if (!allowed)
							throw new TlsException(TlsAlertLevel.Fatal, AlertCode.ProtocolVersion, StringLookup.GetString(7365), null);

						// From here on, records use the server's version.
						version = _serverHello.Version;
					}

					// Checks the server's renegotiation_info and may enable secure renegotiation.
					if (_renegotiationInfoEnabled)
						ProcessRenegotiationInfo(KeyUsage.Client);

					_resuming = false;
					// With no session id offered, there is nothing to resume.
					if (_clientHello.SessionId.Length <= 0)
						return;

					// The server resumes by echoing the offered id. Keys come straight from the
					// cached master secret and the new randoms, and the server's ChangeCipherSpec
					// and Finished follow instead of certificates.
					if (ByteUtils.ByteArrayEquals(_clientHello.SessionId, _serverHello.SessionId))
					{
						// server accepted the cached session
						_socket.NotifyDebug(TlsDebugEventType.ResumingCachedSession, ProxyType2.None, TlsDebugLevel.Info);
						_serverCertificate = _session.ServerCertificate;
						_keyMaterial = new TlsKeyMaterial(_serverHello.Cipher, KeyUsage.Client, _clientHello.Random, _serverHello.Random);
						_keyMaterial.MasterSecret = _session.MasterSecret;
						_keyMaterial.GenerateKeyBlock();
						ReadCipher = _keyMaterial.ReadCipher;
						WriteCipher = _keyMaterial.WriteCipher;
						_resuming = true;
						return;
					}

					// A different id means a full handshake, so the cached session is dropped.
					_session = null;
					return;
				}

			case TlsContentType2.Certificate:
				{
					_serverCertificate = (CertificateMessage2)message;
					_socket.NotifyDebugWithData(TlsDebugEventType.Certificate, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);

					KeyAlgorithm keyAlgorithm = _serverCertificate.LeafKeyAlgorithm;
					// The leaf key algorithm must equal the suite's CertificateKeyAlgorithm; an
					// unsupported key type is rejected outright.
					if (keyAlgorithm == KeyAlgorithm.Unsupported || keyAlgorithm != _serverHello.Cipher.CertificateKeyAlgorithm)
						throw new TlsException(AlertCode.UnexpectedMessage, StringLookup.GetString(7340));

					// A certificate is out of order under DH_anon.
					if (_serverHello.Cipher.KeyExchangeAlgorithm == TlsKeyExchangeAlgorithm.DH_anon)
						throw new TlsException(AlertCode.UnexpectedMessage, StringLookup.GetString(7492));
					return;
				}

			case TlsContentType2.ServerKeyExchange:
				// Only stored here; its signature and parameters are checked at ServerHelloDone,
				// once the certificate has been validated.
				_serverKeyExchange = (ServerKeyExchangeMessage)message;
				_socket.NotifyDebugWithData(TlsDebugEventType.ServerKeyExchange, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
				return;

			case TlsContentType2.CertificateRequest:
				// Remembered so that ServerHelloDone answers with a client certificate, an empty
				// certificate or the SSL 3.0 alert.
				_certificateRequest = (CertificateRequestMessage)message;
				_socket.NotifyDebugWithData(TlsDebugEventType.CertificateRequest, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
				return;

			case TlsContentType2.ServerHelloDone:
				{
					_serverHelloDone = (ServerHelloDoneMessage)message;
					_socket.NotifyDebugWithData(TlsDebugEventType.ServerHelloDone, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);

					TlsKeyExchangeAlgorithm keyExchangeAlgorithm = _serverHello.Cipher.KeyExchangeAlgorithm;
					// The ciphers are already set after a resumed ServerHello, so a
					// ServerHelloDone at that point is out of order.
					if (ReadCipher != null || WriteCipher != null)
						throw new TlsException(AlertCode.UnexpectedMessage, StringLookup.GetString(7481));

					// check the server certificate
					Certificate certificate;
					bool serverKeyExchangeExpected;
					// A missing certificate is allowed only for DH_anon, which must then send its
					// parameters in a ServerKeyExchange.
					if (_serverCertificate == null)
					{
						if (keyExchangeAlgorithm != TlsKeyExchangeAlgorithm.DH_anon)
							throw new TlsException(AlertCode.UnexpectedMessage, StringLookup.GetString(7669));

						certificate = null;
						serverKeyExchangeExpected = true;
					}
					else
					{
						// The chain is validated against the server name before any key from it is
						// used.
						ValidateCertificate(_serverName, _serverCertificate.Certificates);
						certificate = _serverCertificate.Certificates[0];
						// A ServerKeyExchange is required for every exchange except plain RSA. For
						// plain RSA it is required only when the suite is exportable and the
						// certificate key exceeds the export limit, the same test the server uses;
						// ExportKeySize 512 with a 1024-bit key expects one.
						serverKeyExchangeExpected = _serverHello.Cipher.KeyExchangeAlgorithm != TlsKeyExchangeAlgorithm.RSA || (_serverHello.Cipher.Exportable && certificate.GetKeySize() > _serverHello.Cipher.ExportKeySize);
					}

					DiffieHellmanHelper rsaKeyExchange = null;
					DiffieHellmanHelper agreement = null;
					byte[] sharedSecret = null;
					byte[] publicKey = null;
					bool isEllipticCurve = false;
					MasterSecretCalculator calculator = null;

					if (_serverKeyExchange == null)
					{
						// static RSA
						if (serverKeyExchangeExpected)
							throw new TlsException(AlertCode.HandshakeFailure, StringLookup.GetString(7589));

						// Static RSA encrypts to the certificate key, so that key must be RSA.
						if (certificate.KeyAlgorithm != KeyAlgorithm.RSA)
							throw new TlsException(AlertCode.BadCertificate);

						rsaKeyExchange = new DiffieHellmanHelper();
						RSAParameters rsaParameters = certificate.GetRSAParameters();
						rsaKeyExchange.ImportRsa(rsaParameters);
					}
					else
					{
						if (!serverKeyExchangeExpected)
							throw new TlsException(AlertCode.HandshakeFailure, StringLookup.GetString(3465));

						// Signed parameters are verified with the certificate over both hello
						// randoms; anonymous DH has no certificate and skips the check.
						if (certificate != null)
						{
							Log(LogLevel.Debug, StringLookup.GetString(7791));
							if (!_serverKeyExchange.VerifySignature(certificate, _clientHello.Random, _serverHello.Random))
								throw new TlsException(AlertCode.DecryptError, StringLookup.GetString(7686));
						}

						if (keyExchangeAlgorithm == TlsKeyExchangeAlgorithm.RSA)
						{
							// ephemeral RSA
							rsaKeyExchange = new DiffieHellmanHelper();
							RSAParameters rsaParameters = _serverKeyExchange.GetRsaParameters();
							// An exportable suite caps the temporary RSA modulus: its significant
							// bytes times 8 must not exceed ExportKeySize. With a 512 limit, 64
							// bytes (512 bits) passes and 65 bytes (520 bits) fails.
							if (_serverHello.Cipher.Exportable && ByteUtils.GetSignificantLength(rsaParameters.Modulus) * 8 > _serverHello.Cipher.ExportKeySize)
								throw new TlsException(AlertCode.ExportRestriction, StringLookup.GetString(7896));

							rsaKeyExchange.ImportRsa(rsaParameters);
						}
						else if (keyExchangeAlgorithm == TlsKeyExchangeAlgorithm.ECDHE_RSA || keyExchangeAlgorithm == TlsKeyExchangeAlgorithm.ECDHE_ECDSA)
						{
							byte[] serverPublicKey = _serverKeyExchange.GetModulus();
							isEllipticCurve = true;

							TlsEllipticCurve ellipticCurve;
							string curveId;
							string curveName;
							int keyLength;
							bool trimSecret;
							bool exactLength;
							// The server's named curve must be one the settings know. The call
							// also reports whether to trim the secret and whether the trimmed
							// length must equal keyLength.
							if (!Parameters.TryGetCurveParameters(_serverKeyExchange.GetNamedCurve(), out ellipticCurve, out curveId, out curveName, out keyLength, out trimSecret, out exactLength))
								throw new TlsException(AlertCode.HandshakeFailure, StringLookup.GetString(11719));

							LogFormat(LogLevel.Debug, StringLookup.GetString(4782), new object[] { curveName });

							// generate keys until the shared secret has the expected length
							for (int attempt = 0; attempt < 32; attempt++)
							{
								// Each attempt uses a new key pair. When exactLength is set and
								// trimming leaves a secret shorter than keyLength, the pair is
								// discarded and another is tried, up to 32 times; with keyLength
								// 32, a secret that starts with one zero byte trims to 31 and
								// triggers a retry.
								agreement = new DiffieHellmanHelper();
								agreement.GenerateKeyImpl(AsymmetricKeyAlgorithmId.ECDH, curveId, 0);
								publicKey = agreement.ExportPublicKeyData();
								sharedSecret = agreement.TryDecryptRaw(serverPublicKey);
								// Without a raw secret the key agreement produces the master
								// secret itself, so trimming and retries do not apply.
								if (sharedSecret == null)
								{
									// raw shared secret is not available, derive it inside the algorithm
									KeyAgreement keyAgreement = agreement.CreateDigestKey(serverPublicKey);
									calculator = new Tls12MasterSecret(keyAgreement);
									break;
								}

								if (trimSecret)
								{
									sharedSecret = ByteArrayUtilities.TrimLeadingZeros(sharedSecret);
									if (exactLength && sharedSecret.Length != keyLength)
										continue;
								}

								calculator = new LegacyMasterSecret(sharedSecret);
								break;
							}
						}
						else
						{
							// DHE or DH_anon
							agreement = new DiffieHellmanHelper();
							Log(LogLevel.Debug, StringLookup.GetString(7918));
							DiffieHellmanParameters dhParameters = _serverKeyExchange.GetDiffieHellmanParameters();
							// The server's Y is kept before the import; this side's own public
							// value is padded to the full key size before it is sent.
							byte[] serverPublicKey = dhParameters.Y;
							agreement.ImportDiffieHellman(dhParameters);

							int keySize = agreement.KeySize;
							int minimumKeySize = Parameters.MinimumDiffieHellmanKeySize;
							LogFormat(LogLevel.Debug, StringLookup.GetString(7813), new object[] { keySize, minimumKeySize });
							// Groups smaller than MinimumDiffieHellmanKeySize are refused; a
							// 1024-bit group fails against a 2048 minimum.
							if (keySize < minimumKeySize)
								throw new TlsException(AlertCode.HandshakeFailure, StringLookup.GetString(8049));

							publicKey = GetPaddedPublicKey(agreement);
							// Passing the parameters enables left padding of the secret for groups
							// that IsPaddedWellKnownGroup accepts.
							sharedSecret = ComputeSharedSecret(agreement, dhParameters, serverPublicKey);
							calculator = new LegacyMasterSecret(sharedSecret);
						}
					}

					// send client certificate if requested
					if (_certificateRequest != null)
					{
						// A client certificate already loaded from the cached session in
						// OnCloseNotify is reused without asking the handler.
						if (_clientCertificate == null)
						{
							CertificateChain chain;
							try
							{
								Log(LogLevel.Debug, StringLookup.GetString(7973));
								// The handler receives the server's acceptable authorities; an
								// exception from it ends the handshake.
								chain = Parameters.CertificateRequestHandler.GetCertificateChain(_socket.AdapterSocket, _certificateRequest.CertificateAuthorities);
							}
							catch (Exception ex)
							{
								throw new TlsException(StringLookup.GetString(8180), ex);
							}

							// Null or empty means no certificate: an empty message is built, and
							// no CertificateVerify is sent later.
							if (chain == null || chain.Count == 0)
							{
								_clientCertificate = new CertificateMessage2(new CertificateChain());
								Log(LogLevel.Debug, StringLookup.GetString(8126));
							}
							else
							{
								_clientCertificate = new CertificateMessage2(chain);
								LogFormat(LogLevel.Debug, StringLookup.GetString(6225), new object[] { chain[0].GetSubjectName() });
							}
						}

						// Version 769 (TLS 1.0) and above send the empty message; only SSL 3.0
						// with no certificate takes the alert branch.
						if (_clientCertificate.Certificates.Count > 0 || _serverHello.Version >= 769)
						{
							SendFragment(_clientCertificate);
							_socket.NotifyDebugWithFragment(TlsDebugEventType.Certificate, ProxyType2.Sent, TlsDebugLevel.Debug, _clientCertificate);
						}
						else
						{
							// SSL 3.0 uses an alert instead of an empty certificate message
							Alert alert = new Alert((byte)TlsAlertLevel.Warning, (byte)AlertCode.NoCertificate);
							SendFragment(alert);
							_socket.NotifyDebugWithFragment(TlsDebugEventType.Alert, ProxyType2.Sent, TlsDebugLevel.Debug, alert);
						}
						FlushOutgoing();
					}

					// send client key exchange
					if (rsaKeyExchange != null)
					{
						// For RSA the message is built from the offered client version, while
						// encryption uses the negotiated version. The same pre-master bytes it
						// carries feed the master secret.
						_clientKeyExchange = new ClientKeyExchangeMessage(_clientHello.Version);
						_clientKeyExchange.EncryptPreMaster(_serverHello.Version, rsaKeyExchange);
						calculator = new LegacyMasterSecret(_clientKeyExchange.PreMasterBytes);
						rsaKeyExchange.Dispose();
					}
					else
					{
						// For DH and ECDH the message carries this side's public key;
						// isEllipticCurve is true only after the ECDHE branch.
						_clientKeyExchange = new ClientKeyExchangeMessage(publicKey, isEllipticCurve);
					}

					SendFragment(_clientKeyExchange);
					_socket.NotifyDebugWithFragment(TlsDebugEventType.ClientKeyExchange, ProxyType2.Sent, TlsDebugLevel.Debug, _clientKeyExchange);

					// Keys are derived after ClientKeyExchange has joined the transcript and
					// before CertificateVerify, which needs the key material to hash the
					// transcript.
					_keyMaterial = new TlsKeyMaterial(_serverHello.Cipher, KeyUsage.Client, _clientHello.Random, _serverHello.Random);
					_keyMaterial.DeriveMasterSecret(calculator);
					_keyMaterial.GenerateKeyBlock();

					if (agreement != null)
						agreement.Dispose();

					// send certificate verify
					if (_clientCertificate != null && _clientCertificate.Certificates.Count > 0)
					{
						Log(LogLevel.Info, StringLookup.GetString(6175));
						Certificate ownCertificate = _clientCertificate.Certificates[0];
						SignatureHashAlgorithm signatureAlgorithm = ownCertificate.GetSignatureHashAlgorithm();
						HashingAlgorithmId hashAlgorithm;
						// SelectSignatureHash may change the certificate's signature algorithm
						// through the ref parameter and returns the hash to use.
						_keyMaterial.SelectSignatureHash(ownCertificate.KeyAlgorithm, ref signatureAlgorithm, out hashAlgorithm);
						// The transcript now ends with ClientKeyExchange, the same bytes the
						// server captures in its snapshot before this CertificateVerify.
						byte[] handshakeHash = _keyMaterial.ComputeHandshakeHash(_handshakeMessages, hashAlgorithm);
						byte[] signature = ownCertificate.SignHash(handshakeHash, signatureAlgorithm, false);

						CertificateVerify2 certificateVerify = new CertificateVerify2(signatureAlgorithm, ownCertificate.KeyAlgorithm, signature, ProtocolVersion);
						SendFragment(certificateVerify);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.CertificateVerify, ProxyType2.Sent, TlsDebugLevel.Debug, certificateVerify);
					}

					// The new ciphers are installed before ChangeCipherSpec and Finished are sent.
					ReadCipher = _keyMaterial.ReadCipher;
					WriteCipher = _keyMaterial.WriteCipher;

					ChangeCipherSpecFragment changeCipherSpec = new ChangeCipherSpecFragment();
					SendFragment(changeCipherSpec);
					_socket.NotifyDebugWithFragment(TlsDebugEventType.ChangeCipherSpec, ProxyType2.Sent, TlsDebugLevel.Debug, changeCipherSpec);

					// send client finished
					byte[] verifyData = _keyMaterial.ComputeFinishedData(_handshakeMessages, KeyUsage.Client);
					// Kept for renegotiation_info in a later handshake.
					_clientVerifyData = verifyData;
					FinishedMessage2 clientFinished = new FinishedMessage2(verifyData);
					_socket.NotifyDebugWithFragment(TlsDebugEventType.Finished, ProxyType2.Sent, TlsDebugLevel.Debug, clientFinished);
					SendFragment(clientFinished);
					FlushOutgoing();
					return;
				}

			case TlsContentType2.CertificateVerify:
				_socket.NotifyDebugWithData(TlsDebugEventType.CertificateVerify, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
				// CertificateVerify is only valid from a client, so a client receiving one rejects
				// it.
				throw new TlsException(AlertCode.UnexpectedMessage, StringUtilities.Format(StringLookup.GetString(5084), new object[] { StringLookup.GetString(347) }));

			case TlsContentType2.ClientKeyExchange:
				_socket.NotifyDebugWithData(TlsDebugEventType.ClientKeyExchange, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);
				// ClientKeyExchange is only valid from a client, so a client receiving one rejects
				// it.
				throw new TlsException(AlertCode.UnexpectedMessage, StringUtilities.Format(StringLookup.GetString(5084), new object[] { StringLookup.GetString(926) }));

			case TlsContentType2.Finished:
				{
					FinishedMessage2 finished = (FinishedMessage2)message;
					_socket.NotifyDebugWithData(TlsDebugEventType.Finished, ProxyType2.Received, TlsDebugLevel.Debug, buffer, offset, count);

					// received finished without received change cipher spec
					if (ReadCipher != null || PendingReadCipher == ICipher.Passthrough)
						throw new TlsException(AlertCode.UnexpectedMessage, StringLookup.GetString(4895));

					// The server's Finished is checked with the server label against a transcript
					// that does not yet include it.
					byte[] verifyData = _keyMaterial.ComputeFinishedData(_handshakeMessages, KeyUsage.Server);
					_serverVerifyData = verifyData;
					if (!ByteUtils.ByteArrayEquals(verifyData, finished.VerifyData))
						throw new TlsException(AlertCode.DecryptError, StringLookup.GetString(473));

					// When resuming, the server's Finished came first, so it joins the transcript
					// before the client computes and sends its own.
					if (_resuming)
					{
						WriteHandshakeBytes(buffer, offset, count);

						ChangeCipherSpecFragment changeCipherSpec = new ChangeCipherSpecFragment();
						SendFragment(changeCipherSpec);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.ChangeCipherSpec, ProxyType2.Sent, TlsDebugLevel.Debug, changeCipherSpec);
						FlushOutgoing();

						// send client finished
						verifyData = _keyMaterial.ComputeFinishedData(_handshakeMessages, KeyUsage.Client);
						_clientVerifyData = verifyData;
						finished = new FinishedMessage2(verifyData);
						_socket.NotifyDebugWithFragment(TlsDebugEventType.Finished, ProxyType2.Sent, TlsDebugLevel.Debug, finished);
						SendFragment(finished);
						FlushOutgoing();
					}

					// Completion mirrors the server side, except that the client stores no session
					// in the cache; GetSession builds one on request.
					_handshakeMessages = null;
					_cipher = _keyMaterial.Cipher;
					emptyRecordRequired = (Parameters.ConfigHandler & ConfigHandler.DisableEmptyRecords) == 0 && _keyMaterial.Cipher.Cbc && !(_serverHello.Version > 769);
					_handshakeCompleted = true;
					OnHandshakeCompleted();
					return;
				}

			default:
				_socket.NotifyDebugWithData(TlsDebugEventType.UnknownHandshakeMessage, ProxyType2.Received, TlsDebugLevel.Info, buffer, offset, count);
				return;
		}
	}

	/// <summary>
	/// Computes the DH secret with the peer's public key. With parameters from a group that
	/// IsPaddedWellKnownGroup accepts, a secret shorter than the key size is left-padded with
	/// zeros; with null parameters it is returned as computed.
	/// </summary>
	private byte[] ComputeSharedSecret(DiffieHellmanHelper agreement, DiffieHellmanParameters? parameters, byte[] peerPublicKey)
	{
		byte[] sharedSecret = agreement.DecryptRequired(peerPublicKey);
		int keySize = agreement.KeySize;

		if (parameters.HasValue && sharedSecret.Length * 8 < keySize && IsPaddedWellKnownGroup(parameters))
		{
			PadToBitLength(ref sharedSecret, agreement.KeySize);
			Log(LogLevel.Debug, StringLookup.GetString(4141));
		}

		return sharedSecret;
	}

	/// <summary>
	/// Exports the local DH public value left-padded with zeros to the group's key size, so its
	/// encoded length matches the prime; any padding is logged.
	/// </summary>
	private byte[] GetPaddedPublicKey(DiffieHellmanHelper agreement)
	{
		byte[] publicKey = agreement.ExportPublicKeyData();
		if (PadToBitLength(ref publicKey, agreement.KeySize))
			Log(LogLevel.Debug, StringLookup.GetString(4336));

		return publicKey;
	}

	/// <summary>
	/// Left-pads data with zero bytes to ceil(bitLength / 8) bytes and returns true if it did; data
	/// already at least bitLength bits long is left as it is. 255 bytes with bitLength 2048 become
	/// 256 bytes with one leading zero, and bitLength 1023 gives 128 bytes.
	/// </summary>
	private static bool PadToBitLength(ref byte[] data, int bitLength)
	{
		if (data.Length * 8 >= bitLength)
			return false;

		byte[] padded = new byte[(bitLength + 7) >> 3];
		data.CopyTo(padded, padded.Length - data.Length);
		data = padded;
		return true;
	}

	private static bool IsPaddedWellKnownGroup(DiffieHellmanParameters? parameters)
	{
		// Callers must check HasValue first, because Value throws on null. This returns true only
		// when P and G have the same length above 8 bytes, the first 8 bytes of G are zero and the
		// first 8 bytes of P are 0xFF.
		byte[] prime = parameters.Value.P;
		byte[] generator = parameters.Value.G;

		if (prime.Length != generator.Length || prime.Length <= 8)
			return false;

		for (int index = 0; index < 8; index++)
		{
			if (generator[index] != 0 || prime[index] != 255)
				return false;
		}

		return true;
	}

	/// <summary>
	/// Checks the peer's renegotiation_info for this handshake and may turn on secure
	/// renegotiation. The client reads the extension from ServerHello and the server reads it from
	/// ClientHello.
	/// </summary>
	private void ProcessRenegotiationInfo(KeyUsage usage)
	{
		bool isClient = usage == KeyUsage.Client;
		string side = isClient ? StringLookup.GetString(21616) : StringLookup.GetString(14950);

		byte[] info = isClient ? _serverHello.GetRenegotiationInfo() : _clientHello.GetRenegotiationInfoOrEmpty();
		if (info == null)
		{
			// A missing extension is fatal once secure renegotiation was agreed; otherwise the
			// connection goes on without it.
			if (_secureRenegotiation)
			{
				LogFormat(LogLevel.Error, StringLookup.GetString(4225), new object[] { side });
				throw new TlsException(TlsAlertLevel.Fatal, AlertCode.HandshakeFailure, StringLookup.GetString(4437), null);
			}

			LogFormat(LogLevel.Debug, StringLookup.GetString(4471), new object[] { side });
			return;
		}

		// The body is a one-byte length followed by that many bytes, so info[0] must equal
		// info.Length - 1; an empty array gives -1 and fails.
		int length = info.Length - 1;
		if (length < 0 || info[0] != length)
		{
			LogFormat(LogLevel.Error, StringLookup.GetString(4360), new object[] { side });
			throw new TlsException(TlsAlertLevel.Fatal, AlertCode.DecodeError, StringLookup.GetString(4437), null);
		}

		// The first time the extension appears, it is allowed only before any handshake has
		// completed, and it must be empty (length 0).
		if (!_secureRenegotiation)
		{
			if (_handshakeCompleted)
			{
				LogFormat(LogLevel.Error, StringLookup.GetString(4384), new object[] { side });
				throw new TlsException(TlsAlertLevel.Fatal, AlertCode.HandshakeFailure, StringLookup.GetString(4437), null);
			}

			_secureRenegotiation = true;
			if (length != 0)
			{
				LogFormat(LogLevel.Error, StringLookup.GetString(4490), new object[] { side });
				throw new TlsException(TlsAlertLevel.Fatal, AlertCode.HandshakeFailure, StringLookup.GetString(4437), null);
			}

			LogFormat(LogLevel.Debug, StringLookup.GetString(4517), new object[] { side });
			return;
		}

		// the info must hold the verify data of the previous handshake
		bool valid = false;
		// On renegotiation the client's extension must hold the previous client verify data, and
		// the server's must hold client data then server data. With 12-byte verify data on each
		// side, a server's info is 25 bytes and starts with 24.
		if (length == _clientVerifyData.Length + (isClient ? _serverVerifyData.Length : 0))
		{
			valid = true;
			int position = 1;
			// Every byte is compared without an early exit, so a mismatch is reported only after
			// the full scan.
			for (int index = 0; index < _clientVerifyData.Length; index++)
			{
				valid &= info[position] == _clientVerifyData[index];
				position++;
			}

			if (isClient)
			{
				for (int index = 0; index < _serverVerifyData.Length; index++)
				{
					valid &= info[position] == _serverVerifyData[index];
					position++;
				}
			}
		}

		if (!valid)
		{
			LogFormat(LogLevel.Error, StringLookup.GetString(4734), new object[] { side });
			throw new TlsException(TlsAlertLevel.Fatal, AlertCode.HandshakeFailure, StringLookup.GetString(4437), null);
		}

		Log(LogLevel.Debug, StringLookup.GetString(4631));
	}

	/// <summary>
	/// Alert bytes are level then description. A level 2 (fatal) alert ends the connection with an
	/// exception; a warning with description 0 is answered with a level 1 alert of the same
	/// description, and other warnings only raise the debug event.
	/// </summary>
	protected override void ProcessAlert(byte[] buffer, int offset, int count)
	{
		Alert alert = new Alert(buffer[offset], buffer[offset + 1]);
		_socket.NotifyDebugWithData(TlsDebugEventType.Alert, ProxyType2.Received, TlsDebugLevel.Info, buffer, offset, count);

		if (alert.Level == 2)
			throw new TlsException(true, TlsException.GetAlertMessage((AlertCode)alert.Description, true));

		// answer close notify
		if (alert.Description != 0)
			return;

		SendAlert(1, alert.Description, false);
	}

	/// <summary>
	/// Requires a live transcript. It is null before OnCloseNotify or a ClientHello creates one,
	/// and again after Finished.
	/// </summary>
	private void WriteHandshakeBytes(byte[] buffer, int offset, int count)
	{
		_handshakeMessages.Write(buffer, offset, count);
	}

	/// <summary>
	/// Serializes a fragment, adds handshake messages other than HelloRequest to the transcript,
	/// then hands the bytes to the record layer. Every sent handshake message is therefore in the
	/// transcript before the peer can reply.
	/// </summary>
	private void SendFragment(Fragment fragment)
	{
		byte[] data = fragment.ToBytes();

		if (fragment.ContentType == TlsContentType.Handshake && !(fragment is HelloRequestMessage))
			WriteHandshakeBytes(data, 0, data.Length);

		SendRecord(fragment.ContentType, data, 0, data.Length);
	}

	/// <summary>
	/// Builds a TLS 1.2 hello from the settings alone, offering their available cipher suites.
	/// </summary>
	internal static ClientHello2 CreateHello(TlsSettings settings, bool includeScsv, byte[] sessionId, string serverName, byte[] extensions)
	{
		// Unlike OnCloseNotify, this applies no protocol-based masking to the suites.
		return new ClientHello2(TlsProtocol.TLS12, settings.GetAvailableCipherSuites(), includeScsv, settings, sessionId, serverName, extensions);
	}

	/// <summary>
	/// Begins a handshake or renegotiation by picking the highest enabled protocol and the suites
	/// it allows. The client then builds and sends a ClientHello with its extensions; the server
	/// only checks its certificate and, after a completed handshake, sends HelloRequest.
	/// </summary>
	protected override void OnCloseNotify()
	{
		bool clientHelloSent = false;

		// If TryBeginHandshake refuses, nothing is sent.
		if (!TryBeginHandshake())
			return;

		TlsCipherSuite cipherSuites = Parameters.GetAvailableCipherSuites();
		LogLazy(LogLevel.Debug, () => StringUtilities.Format(StringLookup.GetString(6193), new object[] { cipherSuites }));

		// determine the highest protocol and the usable cipher suites
		TlsVersion versions = Parameters.GetEffectiveVersion();
		TlsProtocol protocol;
		// The highest enabled protocol wins. With TLS11 and TLS10 enabled, TLS11 is chosen and the
		// mask removes TLS 1.2-only suites; SSL 3.0 keeps only the suites in Ssl30CipherSuites.
		if ((versions & TlsVersion.TLS12) != 0)
		{
			protocol = TlsProtocol.TLS12;
		}
		else if ((versions & TlsVersion.TLS11) != 0)
		{
			protocol = TlsProtocol.TLS11;
			cipherSuites &= PreTls12CipherSuiteMask;
		}
		else if ((versions & TlsVersion.TLS10) != 0)
		{
			protocol = TlsProtocol.TLS10;
			cipherSuites &= PreTls12CipherSuiteMask;
		}
		else if ((versions & TlsVersion.SSL30) != 0)
		{
			protocol = TlsProtocol.SSL30;
			cipherSuites &= Ssl30CipherSuites;
		}
		else
		{
			throw new TlsException(AlertCode.ProtocolVersion, StringLookup.GetString(4662));
		}

		// If no suite is left after masking, the handshake ends before anything is sent.
		if (cipherSuites == TlsCipherSuite.None)
			throw new TlsException(TlsAlertLevel.Fatal, AlertCode.HandshakeFailure, StringLookup.GetString(4863), null);

		// A renegotiation keeps the version already negotiated, and the renegotiation_info setting
		// from the first handshake stays as it was.
		if (_handshakeCompleted)
			protocol = (TlsProtocol)version;
		else
			_renegotiationInfoEnabled = (Parameters.ConfigHandler & ConfigHandler.DisableRenegotiationInfo) == 0;

		if (Parameters.Entity == KeyUsage.Client)
		{
			// The client's transcript starts here, before the ClientHello is sent.
			_handshakeMessages = new MemoryStream();

			byte[] sessionId = null;
			// A session from the settings supplies the id to offer and the client certificate to
			// reuse; ProcessClientMessage drops it if the server does not echo the id.
			_session = Parameters.Session;
			if (_session != null)
			{
				sessionId = _session.IdBytes;
				_clientCertificate = _session.ClientCertificate;
			}

			BinaryBuffer extensions = new BinaryBuffer();
			// If no curve can be offered, WriteSupportedGroups writes nothing and the
			// elliptic-curve suites are removed from the offer.
			if ((cipherSuites & EllipticCurveCipherSuites) != 0 && !WriteSupportedGroups(extensions, protocol, Parameters))
				cipherSuites &= NonEllipticCurveCipherSuiteMask;

			// signature_algorithms is sent only with TLS 1.2.
			if (protocol == TlsProtocol.TLS12)
				WriteSignatureAlgorithms(extensions, cipherSuites);

			// Before secure renegotiation is established, the hello signals support through the
			// flag that CreateHello calls includeScsv. Afterwards it carries renegotiation_info
			// with the previous client verify data.
			bool signalRenegotiation = false;
			if (_renegotiationInfoEnabled)
			{
				if (_secureRenegotiation)
					WriteRenegotiationInfo(extensions, _clientVerifyData, null);
				else
					signalRenegotiation = true;
			}

			AddApplicationProtocols(extensions);

			LogLazy(LogLevel.Debug, () => StringUtilities.Format(StringLookup.GetString(6353), new object[] { cipherSuites }));

			// SNI carries the connection's server name unless DisableServerNameIndication is set.
			string serverNameIndication = (Parameters.ConfigHandler & ConfigHandler.DisableServerNameIndication) == 0 ? _serverName : null;
			_clientHello = new ClientHello2(protocol, cipherSuites, signalRenegotiation, Parameters, sessionId, serverNameIndication, extensions.ToArray());
			// Records use the offered version until a ServerHello changes it.
			version = _clientHello.Version;

			if (sessionId != null)
				LogBytes(LogLevel.Debug, StringLookup.GetString(6382), sessionId, 0, sessionId.Length);

			SendFragment(_clientHello);
			clientHelloSent = true;
		}
		else
		{
			// On the server, Parameters.ClientCertificateChain holds the server's own chain. A
			// chain whose leaf lacks a private key is refused; a null chain passes this check.
			CertificateChain chain = Parameters.ClientCertificateChain;
			Certificate leafCertificate = chain != null ? chain.LeafCertificate : null;
			bool hasPrivateKey = leafCertificate != null ? leafCertificate.HasPrivateKey() : false;
			if (chain != null && !hasPrivateKey)
				throw new TlsException(TlsAlertLevel.Fatal, AlertCode.HandshakeFailure, StringLookup.GetString(6277), null);

			// ask the client to renegotiate
			if (_handshakeCompleted)
				SendFragment(new HelloRequestMessage());
		}

		_socket.NotifyDebug(TlsDebugEventType.Negotiating, ProxyType2.None, TlsDebugLevel.Info);

		// The ClientHello debug event follows the Negotiating event and is raised only on the
		// client.
		if (clientHelloSent)
			_socket.NotifyDebugWithFragment(TlsDebugEventType.ClientHello, ProxyType2.Sent, TlsDebugLevel.Debug, _clientHello);

		FlushOutgoing();
	}

	/// <summary>
	/// Adds the application protocol list extension only when the settings give at least one
	/// protocol.
	/// </summary>
	private void AddApplicationProtocols(BinaryBuffer buffer)
	{
		string[] protocols = Parameters.GetApplicationProtocols();
		if (protocols != null && protocols.Length > 0)
			ProtocolListExtension.AddProtocolExtension(buffer, (Segment<string>)protocols);
	}

	/// <summary>
	/// Writes renegotiation_info as: type, extension length (body + 1), one-byte body length, then
	/// client and server verify data. 12 bytes of client data alone give lengths 13 and 12; both
	/// arrays null give 1 and 0, the empty form used on a first handshake.
	/// </summary>
	private static void WriteRenegotiationInfo(BinaryBuffer buffer, byte[] clientVerifyData, byte[] serverVerifyData)
	{
		int length = (clientVerifyData != null ? clientVerifyData.Length : 0) + (serverVerifyData != null ? serverVerifyData.Length : 0);

		// renegotiation_info extension
		buffer.WriteUInt16BigEndian(0xFF01);
		buffer.WriteUInt16BigEndian((ushort)(length + 1));
		buffer.WriteByte((byte)length);

		if (clientVerifyData != null)
			buffer.WriteBytes(clientVerifyData);

		if (serverVerifyData != null)
			buffer.WriteBytes(serverVerifyData);
	}

	/// <summary>
	/// Writes signature_algorithms for the signature types the offered suites need, highest hash
	/// first. Each entry is a hash byte followed by a signature byte. The SHA-256, SHA-384 and
	/// SHA-512 entries depend on hash support, while the SHA-1 entries 0x0201 and 0x0202 are added
	/// whenever RSA or DSS suites are present.
	/// </summary>
	private static void WriteSignatureAlgorithms(BinaryBuffer buffer, TlsCipherSuite cipherSuites)
	{
		bool rsa = (cipherSuites & RsaSignedCipherSuites) != 0;
		bool dss = (cipherSuites & DssSignedCipherSuites) != 0;
		bool ecdsa = (cipherSuites & EcdsaSignedCipherSuites) != 0;

		// signature_algorithms extension
		buffer.WriteUInt16BigEndian(13);
		// Four zero bytes reserve room for the extension length and the list length, which are
		// patched once the entries are counted.
		int lengthPosition = buffer.Position2;
		buffer.WriteUInt32BigEndian(0u);

		int count = 0;
		if (HashComputer2.IsSupported(HashingAlgorithmId.SHA256))
		{
			if (rsa)
			{
				buffer.WriteUInt16BigEndian(0x0401);
				count++;
			}
			if (ecdsa)
			{
				buffer.WriteUInt16BigEndian(0x0403);
				count++;
			}
		}

		if (HashComputer2.IsSupported(HashingAlgorithmId.SHA384))
		{
			if (rsa)
			{
				buffer.WriteUInt16BigEndian(0x0501);
				count++;
			}
			if (ecdsa)
			{
				buffer.WriteUInt16BigEndian(0x0503);
				count++;
			}
		}

		if (HashComputer2.IsSupported(HashingAlgorithmId.SHA512))
		{
			if (rsa)
			{
				buffer.WriteUInt16BigEndian(0x0601);
				count++;
			}
			if (ecdsa)
			{
				buffer.WriteUInt16BigEndian(0x0603);
				count++;
			}
		}

		if (rsa)
		{
			buffer.WriteUInt16BigEndian(0x0201);
			count++;
		}

		if (dss)
		{
			buffer.WriteUInt16BigEndian(0x0202);
			count++;
		}

		// write the lengths
		int endPosition = buffer.Position2;
		buffer.Position2 = lengthPosition;
		buffer.WriteUInt16BigEndian((ushort)(count * 2 + 2));
		buffer.WriteUInt16BigEndian((ushort)(count * 2));
		buffer.Position2 = endPosition;
	}

	/// <summary>
	/// Writes supported_groups for the curves the settings allow at this protocol and, if any
	/// qualify, ec_point_formats. It returns false and removes everything it wrote when no curve
	/// qualifies.
	/// </summary>
	private static bool WriteSupportedGroups(BinaryBuffer buffer, TlsProtocol protocol, TlsSettings settings)
	{
		int start = buffer.Position2;

		// supported_groups extension
		buffer.WriteUInt16BigEndian(10);
		int lengthPosition = buffer.Position2;
		buffer.WriteUInt32BigEndian(0u);

		int count = 0;
		// Allowed curves are written in this array's order, each as its 16-bit code.
		ErrorSubcode[] curves = new ErrorSubcode[]
		{
			ErrorSubcode.Secp256r1,
			ErrorSubcode.Secp384r1,
			ErrorSubcode.Secp521r1,
			ErrorSubcode.BrainpoolP256r1,
			ErrorSubcode.BrainpoolP384r1,
			ErrorSubcode.BrainpoolP512r1,
			ErrorSubcode.X25519,
		};
		foreach (ErrorSubcode curve in curves)
		{
			if (settings.IsCurveSupported(curve, protocol))
			{
				buffer.WriteUInt16BigEndian((ushort)curve);
				count++;
			}
		}

		// write the lengths
		int endPosition = buffer.Position2;
		buffer.Position2 = lengthPosition;
		buffer.WriteUInt16BigEndian((ushort)(count * 2 + 2));
		buffer.WriteUInt16BigEndian((ushort)(count * 2));
		buffer.Position2 = endPosition;

		if (count == 0)
		{
			// Truncates the buffer back to where this method started, so no empty extension is
			// sent.
			buffer.Length = start;
			return false;
		}

		// ec_point_formats extension (uncompressed only)
		buffer.WriteUInt16BigEndian(11);
		// Extension length 2 covers the one-byte list length of 1 and the single format byte.
		buffer.WriteUInt16BigEndian(2);
		buffer.WriteByte(1);
		buffer.WriteByte(0);
		return true;
	}
}
