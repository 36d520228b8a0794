/// <summary>
/// Runs the server side of SSH user authentication for one session. HandlePacket parses each
/// user-auth request or keyboard-interactive info response and sends it to password,
/// keyboard-interactive, publickey or none handling, all through a key handler made by the client
/// factory. That handler, its method list and any keyboard-interactive state are rebuilt whenever
/// the user or service name changes. Counted failures draw down a shared try budget and disconnect
/// when it runs out. A true return keeps authentication going; false follows a success packet, once
/// keyStore is set for CreateProcessor.
/// </summary>
internal class UserAuthRequestHandler : PacketHandler {
	private readonly SshSession session;
	private readonly ISshClientFactory clientFactory;
	private readonly ConfigHolder config;
	private ISshKeyHandler keyHandler;
	private string userName, serviceName;
	private string[] methods;
	private ISshKeyStore keyStore;
	private ISshKeyEnumerator keyboardInteractive;
	/// <summary>
	/// Budget of counted failures left; only CountFailure decreases it.
	/// </summary>
	private int remainingTries;
	/// <summary>
	/// The banner goes out at most once, before the reply to the first request that passes the
	/// service check.
	/// </summary>
	private bool bannerSent;
	private string banner;
	public void SetBanner(string text) {
		// Carriage returns are removed and the text trimmed; an empty result means no banner. For
		// example "Hi\r\n" becomes "Hi" and is stored as "Hi\n".
		if (text != null) text = text.Replace("\r", "").Trim();
		if (string.IsNullOrEmpty(text))
		{
			banner = null;
			return;
		}
		banner = text + "\n";
	}
	public override ChannelHost CreateProcessor() {
		// keyStore is set only by a successful method, so a processor cannot be built before
		// authentication succeeds.
		if (keyStore == null) throw new ProtocolException(true, SshDisconnectReason.ByApplication, "requires password");
		return session.CreateKeyProvider(serviceName, keyStore);
	}
	public override string ChannelName {
		get {
			return userName;
		}
	}
	public UserAuthRequestHandler(SshSession session, ISshClientFactory clientFactory, ConfigHolder config) {
		this.session = session;
		this.clientFactory = clientFactory;
		this.config = config;
		remainingTries = session.RetryCount;
		// A retry count of zero or less is treated as 32767 tries.
		if (remainingTries <= 0) remainingTries = 32767;
	}
	/// <summary>
	/// Info responses are accepted only while a keyboard-interactive exchange is open; any other
	/// message type, or an info response outside one, disconnects with a protocol error.
	/// </summary>
	public override bool HandlePacket(Rebex.Net.Protocols.Ssh.Packets.SshPacketType type, BinaryBuffer buffer) {
		switch(type)
		{
			case Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_USERAUTH_REQUEST:
				var request = new UserAuthRequestPacket(buffer);
				return HandleRequest(request);
			
			case Rebex.Net.Protocols.Ssh.Packets.SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE:
				if (keyboardInteractive != null)
				{
					var response = new UserAuthInfoResponsePacket(buffer);
					return HandleInfoResponse(response);
				}
				break;

		}
		throw new ProtocolException(true, SshDisconnectReason.ProtocolError, "Unexpected message.");
	}
	
	private bool HandleRequest(UserAuthRequestPacket request) {
		var channel = session.Channel;
		// Both fields start null, so the first request with non-null names creates the handler. A
		// later change of user or service replaces it.
		if (userName != request.UserName || serviceName != request.ServiceName)
		{
			keyHandler = clientFactory.CreateAuthenticator(session, channel.RemoteEndPoint, request.ServiceName, request.UserName);
			if (keyHandler == null)
			{
				throw new ProtocolException(true, SshDisconnectReason.ByApplication, StringLookup.GetString(118246));
			}
			userName = request.UserName;
			serviceName = request.ServiceName;
			// A pending keyboard-interactive exchange is cancelled so that later responses cannot
			// complete it for the new user or service.
			if (keyboardInteractive != null)
			{
				keyboardInteractive.Cancel();
				keyboardInteractive = null;
			}
			session.LogFormat(Rebex.LogLevel.Info, "User logged in from '{0}' as '{1}'.", userName, serviceName);
			methods = keyHandler.GetAuthenticationMethods();
		}
		// The service check runs on every request, not only when the handler is created.
		if (!keyHandler.IsServiceAllowed())
		{
			throw new ProtocolException(true, SshDisconnectReason.ServiceNotAvailable, StringLookup.GetString(118362));
		}
		if (!bannerSent)
		{
			if (banner != null)
			{
				var bannerPacket = new UserAuthBannerPacket(banner);
				session.SendPacket(bannerPacket);
			}
			bannerSent = true;
		}
		var method = request.MethodName;
		// Names not in the handler's method list become "", which reaches the default case and
		// gets an uncounted failure. A null name counts as a failure.
		if (method != null && System.Array.IndexOf(methods, method) < 0) method = "";
		if (method == null)
		{
			CountFailure();
			return true;
		}
		switch(method)
		{
			case "password":
				
				var password = request.Password;
				// The new password is used only if ChangePassword succeeds, and authentication
				// then runs with the new password.
				if (request.NewPassword != null)
				{
					var newPassword = request.NewPassword;
					if (!keyHandler.ChangePassword(password, newPassword))
					{
						CountFailure();
						return true;
					}
					session.LogFormat(Rebex.LogLevel.Info, "User logged in from '{0}' with empty password.", userName);
					password = newPassword;
				}
				var result = keyHandler.Authenticate(password);
				if (result == null)
				{
					session.LogFormat(Rebex.LogLevel.Info, "Invalid user name or password from '{0}'.", userName);
					CountFailure();
					return true;
				}
				// A result with algorithms is a partial success: a failure packet with the partial
				// flag set lists the methods still required, and no try is counted.
				if (result.HasAlgorithms)
				{
					session.LogFormat(Rebex.LogLevel.Info, "Access denied for '{0}'.", userName);
					session.SendPacket(new UserAuthFailurePacket(true, result.Algorithms));
					return true;
				}
				keyStore = result.Session;
				session.SendPacket(new UserAuthSuccessPacket());
				return false;
			
			case "keyboard-interactive":
				keyboardInteractive = keyHandler.CreateKeyboardInteractive();
				// Without a handler-supplied enumerator, a single non-echoed password prompt is
				// used.
				if (keyboardInteractive == null) keyboardInteractive = new UserAuthRequestHandler.KeyboardInteractiveState(keyHandler, serviceName, userName);
				SendInfoRequest();
				return true;
			
			case "publickey":
				var algorithm = Rebex.Net.SshPublicKey.GetAlgorithm(request.AlgorithmName);
				
				bool supported;
				// RSA and DSS are always accepted. EdDSA and ECDSA depend on
				// DiffieHellmanHelper.IsKeyValid, and any other algorithm is unsupported.
				switch(algorithm)
				{
					case Rebex.Net.SshHostKeyAlgorithm.RSA:
					case Rebex.Net.SshHostKeyAlgorithm.DSS:
						supported = true;
						break;
					
					case Rebex.Net.SshHostKeyAlgorithm.ED25519:
						supported = DiffieHellmanHelper.IsKeyValid(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.EdDsa, StringLookup.GetString(8308), 0);
						break;
					
					case Rebex.Net.SshHostKeyAlgorithm.ECDsaNistP256:
					case Rebex.Net.SshHostKeyAlgorithm.ECDsaNistP384:
						supported = DiffieHellmanHelper.IsKeyValid(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, StringLookup.GetString(20762), 0);
						break;
					case Rebex.Net.SshHostKeyAlgorithm.ECDsaNistP521:
						supported = DiffieHellmanHelper.IsKeyValid(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, "521", 0);
						break;
						
					default:
						supported = false;
						break;
				}
				if (supported)
				{
					var keyBlob = request.KeyBlob;
					var key = new Rebex.Net.SshPublicKey(keyBlob);
					var signature = request.Signature;
					// The algorithm named in the request must match the key blob's own algorithm;
					// a mismatch disconnects.
					if (key.KeyAlgorithm != algorithm)
					{
						throw new ProtocolException(true, SshDisconnectReason.ProtocolError, "public key algorithm does not match");
					}
					if (keyHandler.IsKeyAcceptable(key))
					{
						// A request without a signature only asks whether the key is acceptable.
						// The PK_OK reply answers it without counting a try.
						if (signature == null)
						{
							session.SendPacket(new UserAuthPkOkPacket(request.AlgorithmName, keyBlob));
							return true;
						}
						// The signature must cover the session identifier, byte 50 (the user-auth
						// request message number), user, service, method, TRUE, the algorithm name
						// and the key blob, in that order.
						var data = new BinaryBuffer();
						data.WriteBlock(session.SessionId);
						data.WriteByte(50);
						data.WriteString(userName);
						data.WriteString(serviceName);
						data.WriteString(request.MethodName);
						data.WriteBool(true);
						data.WriteString(request.AlgorithmName);
						data.WriteBlock(keyBlob);
						var signedData = data.ToArray();
						if (!key.VerifySignature(signedData, signature, request.AlgorithmName))
						{
							session.LogFormat(Rebex.LogLevel.Info, "Publicity key request from '{0}' did not pass signature check.", userName);
							CountFailure();
							return true;
						}
						var keyResult = keyHandler.Authenticate(key);
						if (keyResult == null)
						{
							session.LogFormat(Rebex.LogLevel.Info, "Publicity key request from '{0}' was not authorized.", userName);
							CountFailure();
							return true;
						}
						if (keyResult.HasAlgorithms)
						{
							session.LogFormat(Rebex.LogLevel.Info, "Access denied for '{0}'.", userName);
							session.SendPacket(new UserAuthFailurePacket(true, keyResult.Algorithms));
							return true;
						}
						keyStore = keyResult.Session;
						session.SendPacket(new UserAuthSuccessPacket());
						return false;
					}
					// An unacceptable key that comes with a signature counts as a failed try.
					// Without a signature it only gets a plain failure reply.
					if (signature != null)
					{
						CountFailure();
						return true;
					}
				}
				// Reached for an unsupported algorithm, or for an unsigned query about an
				// unacceptable key.
				SendFailure();
				return true;
			
			case "none":
				// A null store means "none" is refused; the failure is not counted. Otherwise
				// control falls through to the shared success reply below.
				var store = keyHandler.Authenticate();
				if (store == null)
				{
					SendFailure();
					return true;
				}
				keyStore = store;
				break;
			
			default:
				SendFailure();
				return true;
		}
		session.SendPacket(new UserAuthSuccessPacket());
		return false;
	}
	private void SendFailure() {
		// The partial flag is false, and the full method list from the handler is advertised.
		session.SendPacket(new UserAuthFailurePacket(false, methods));
	}
	private void CountFailure() {
		// With a retry count of 3, the first two counted failures send failure packets and the
		// third disconnects.
		remainingTries--;
		if (remainingTries <= 0)
		{
			throw new ProtocolException(true, true, SshDisconnectReason.ByApplication, "Too many authentication tries.");
		}
		SendFailure();
	}
	private bool HandleInfoResponse(UserAuthInfoResponsePacket response) {
		// A rejected set of responses counts as a failure. Accepted responses with no result yet
		// lead to another prompt round.
		if (!keyboardInteractive.SetResponses(response.Responses))
		{
			session.LogFormat(Rebex.LogLevel.Info, StringLookup.GetString(118462), userName);
			CountFailure();
			return true;
		}
		var result = keyboardInteractive.GetResult();
		if (result == null)
		{
			SendInfoRequest();
			return true;
		}
		if (result.HasAlgorithms)
		{
			session.LogFormat(Rebex.LogLevel.Info, "Access denied for '{0}'.", userName);
			session.SendPacket(new UserAuthFailurePacket(true, result.Algorithms));
			return true;
		}
		keyStore = result.Session;
		session.SendPacket(new UserAuthSuccessPacket());
		return false;
	}
	private void SendInfoRequest() {
		keyboardInteractive.GetPrompts(out string name, out string instruction, out string[] prompts, out bool[] echo);
		session.SendPacket(new UserAuthInfoRequestPacket(name, instruction, prompts, echo));
	}
	/// <summary>
	/// Default keyboard-interactive exchange: one round with a single hidden "Password: " prompt,
	/// checked by the handler's password Authenticate.
	/// </summary>
	private class KeyboardInteractiveState : ISshKeyEnumerator {
		private readonly ISshKeyHandler keyHandler;
		private readonly string serviceName, userName;
		private bool promptSent;
		private KeyExchangeSettings result;
		public KeyboardInteractiveState(ISshKeyHandler keyHandler, string serviceName, string userName) {
			this.keyHandler = keyHandler;
			this.serviceName = serviceName;
			this.userName = userName;
		}
		void ISshKeyEnumerator.GetPrompts(out string name, out string instruction, out string[] prompts, out bool[] echo) {
			// Only the first call yields a prompt; later calls return nulls for every output.
			if (!promptSent)
			{
				promptSent = true;
				name = "";
				instruction = "";
			}
			else
			{
				name = null;
				instruction = null;
				prompts = null;
				echo = null;
				return;
			}
			prompts = new string[1] { "Password: " };
			var flags = new bool[1] { false };
			echo = flags;
		}
		KeyExchangeSettings ISshKeyEnumerator.GetResult() {
			return result;
		}
		bool ISshKeyEnumerator.SetResponses(string[] responses) {
			// Exactly one response is required, and responses arriving after a successful result
			// are refused.
			if (responses.Length != 1) return false;
			if (result != null) return false;
			var password = responses[0];
			result = keyHandler.Authenticate(password);
			return result != null;
		}
		void ISshKeyEnumerator.Cancel() {
			// Clearing the result makes GetResult return null, so nothing from the abandoned
			// exchange can complete authentication.
			result = null;
		}
	}
}
