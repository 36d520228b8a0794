/*
 * Accepts SSH sockets for a server host, gives each a 20-bit connection id, builds a configured
 * SshSession for it and tracks it in a table until its Error event fires. Subsystem handlers are
 * registered by name and looked up when a client opens a subsystem or asks for a TCP tunnel. The
 * nested ServerAlgorithmProvider is handed to every session and answers its negotiation queries
 * (host keys, ciphers, MACs, key exchange hashes, compression) from the parent's current
 * AlgorithmSettings, KeyStore and the server's private keys. A single lock guards the session
 * table and the id counter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Rebex;
using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// A session handler that dispatches SSH connections.
/// </summary>
internal class SshServerHost : SessionHandlerBase
{
    /// <summary>
    /// Guards _sessions and _dispatcherSessionId; every read or write of either goes through this
    /// lock.
    /// </summary>
    private readonly object _lock;
    private readonly ServerHost _server;
    /// <summary>
    /// Type passed to the per-type log calls and to each new session, so log lines from this
    /// dispatcher are attributed to the server's type.
    /// </summary>
    private readonly Type _logSource;
    /// <summary>
    /// The server's InstanceId, captured once and given to every session created here.
    /// </summary>
    private readonly int _parentSessionId;
    /// <summary>
    /// Last id handed out; AcceptSocket advances it modulo 2^20 while holding _lock.
    /// </summary>
    private int _dispatcherSessionId;
    /// <summary>
    /// Never null: both the constructor and the AlgorithmSettings setter put a default instance
    /// here.
    /// </summary>
    private SshSettings _algorithmSettings;
    /// <summary>
    /// Never null, for the same reason as _algorithmSettings; the provider reads Diffie-Hellman
    /// group parameters and sizes from it.
    /// </summary>
    private DiffieHellmanPool _keyStore;
    /// <summary>
    /// Connection id to session. An id maps to null between being reserved and the ThreadSession
    /// being built, so readers such as EnumerateSessions must skip null values.
    /// </summary>
    private readonly Dictionary<int, ThreadSession> _sessions;
    private readonly ServerAlgorithmProvider _algorithmProvider;
    /// <summary>
    /// Subsystems keyed by Name5; AddHandler keeps the names unique.
    /// </summary>
    private readonly Dictionary<string, ResourceLoader> _subsystems;

    public SshServerHost(ServerHost server)
        : base(server)
    {
        this._lock = new object();
        this._server = server;
        this._logSource = this._server.GetType();
        this._parentSessionId = this._server.InstanceId;
        this._sessions = new Dictionary<int, ThreadSession>();
        this._algorithmSettings = new SshSettings();
        this._keyStore = new DiffieHellmanPool();
        // Gets this instance as its parent so that every answer it gives reads the live settings,
        // key store and key lookup, not copies made here.
        this._algorithmProvider = new ServerAlgorithmProvider(server, this);
        this._subsystems = new Dictionary<string, ResourceLoader>();
    }

    /// <summary>
    /// Only ResourceLoader items are accepted. The type and duplicate checks run before
    /// base.AddHandler, so a rejected item leaves both the dictionary and the base registration
    /// unchanged.
    /// </summary>
    protected internal override void AddHandler(NamedItem subsystem)
    {
        var sshSubsystem = subsystem as ResourceLoader;
        if (sshSubsystem == null)
            throw new NotSupportedException("Unable to " + "add non-ssh subsystem to SSH dispatcher.");
        if (this._subsystems.ContainsKey(sshSubsystem.Name5))
            throw new InvalidOperationException("Another instance of the subsystem is already registered.");
        this._subsystems.Add(sshSubsystem.Name5, sshSubsystem);
        base.AddHandler(subsystem);
    }

    /// <summary>
    /// Removes from the base first and drops the name only when that succeeds; the cast holds for
    /// items that came in through AddHandler.
    /// </summary>
    protected internal override bool RemoveHandler(NamedItem subsystem)
    {
        bool result = base.RemoveHandler(subsystem);
        if (result)
            this._subsystems.Remove(((ResourceLoader)subsystem).Name5);
        return result;
    }

    /// <summary>
    /// Resolves a subsystem request into a writer. On success error is null; on failure null is
    /// returned and error always holds a message, either one set by the subsystem, the
    /// unknown-subsystem text, or a generic fallback.
    /// </summary>
    internal override ISshWriter OpenFile(UserAccount account, ThreadSession session, string name, out string error)
    {
        string subsystemName = name;
        // A null name falls back to a default subsystem name from the lookup table.
        if (subsystemName == null)
            subsystemName = StringLookup.GetString(24306);
        ISshWriter result = null;

        ResourceLoader sshSubsystem;
        this._subsystems.TryGetValue(subsystemName, out sshSubsystem);
        if (sshSubsystem != null)
        {
            // Each resolution gets its own LoadContext binding server, subsystem, dispatcher,
            // session and account; its Id appears in the debug log.
            var context = new LoadContext(this._server, sshSubsystem, this, session, account);
            this._server.WriteLogForType(LogLevel.Debug, this._logSource, session.SessionId, "Creating SSH subsystem wrapper for '{0}' ('{1}').", new object[] { sshSubsystem.GetType().Name, context.Id });
            result = sshSubsystem.ResolveSource(context, out error);
        }
        else
        {
            error = "Unknown subsystem '" + subsystemName + "' requested and no service for this subsystem is configured.";
        }

        // A non-null writer wins even if ResolveSource also set an error, which is cleared here.
        if (result != null)
        {
            error = null;
            return result;
        }

        // The fallback message is used only when neither the subsystem nor the unknown-name branch
        // gave one.
        if (error == null)
            error = StringLookup.GetString(120948) + subsystemName + StringLookup.GetString(120861);
        this._server.WriteLogForType(LogLevel.Debug, this._logSource, session.SessionId, StringLookup.GetString(120848), new object[] { subsystemName });

        return result;
    }

    /// <summary>
    /// Handles a forwarding request to host:port. It needs a subsystem registered under one
    /// specific name that is a NullLoader; if there is none, it logs and returns false without
    /// connecting. Otherwise TcpConnector performs the connection and delivers the writer through
    /// callback.
    /// </summary>
    internal override bool TryOpenFile(UserAccount account, ThreadSession session, string host, int port, Action<ISshWriter> callback)
    {
        ResourceLoader sshSubsystem;
        this._subsystems.TryGetValue(StringLookup.GetString(120886), out sshSubsystem);
        var tunnel = sshSubsystem as NullLoader;
        if (tunnel == null)
        {
            this._server.WriteLogForType(LogLevel.Debug, this._logSource, session.SessionId, StringLookup.GetString(120876), new object[] { host, port });
            return false;
        }

        // The id comes from the same counter LoadContext uses, so tunnel wrappers and subsystem
        // wrappers share one id sequence in the logs.
        int id = LoadContext.NextId();
        this._server.WriteLogForType(LogLevel.Debug, this._logSource, session.SessionId, "Creating SSH subsystem wrapper for '{0}' ('{1}').", new object[] { sshSubsystem.GetType().Name, id });
        return TcpConnector.TryConnect(this._server, account, session, id, host, port, callback);
    }

    internal override void OnClosing()
    {
        // Works on the snapshot from EnumerateSessions, so closing sessions cannot disturb a live
        // enumeration of _sessions.
        foreach (ThreadSession session in this.EnumerateSessions())
        {
            session.Close();
        }
    }

    /// <summary>
    /// Runs the accept path in two stages. The first stage checks the hook, reserves an id and
    /// builds the session; any failure there logs and releases the id. The second stage wires
    /// logging and the Error handler and calls Connect; from then on the session leaves the table
    /// either here on failure or in SftpSession_Negotiate.
    /// </summary>
    protected internal override void AcceptSocket(Socket socket)
    {
        ISshConnection session = null;
        ThreadSession s = null;
        EndPoint ep = null;
        int id = -1;

        try
        {
            ep = socket.RemoteEndPoint;
            this._server.WriteLogFormat(LogLevel.Debug, "Dispatching SSH connection from {0}.", new object[] { ep });
            // The accepting hook may veto the connection; a vetoed socket is closed before any id
            // is reserved.
            bool connectionAllowed = this._server.InvokeConnectionAccepting(ep);
            if (!connectionAllowed)
            {
                this._server.WriteLogFormat(LogLevel.Debug, "SSH connection from {0} dropped by the configured VerifySocket hook.", new object[] { ep });
                socket.Close();
                return;
            }

            lock (this._lock)
            {
                // Advances the counter masked to 20 bits and skips ids still in the table.
                // Example: at 0xFFFFF the next value is 0; if 0 is taken, the loop moves on to 1.
                // Id 0 can therefore be issued after a wrap.
                do
                {
                    this._dispatcherSessionId = (this._dispatcherSessionId + 1) & 0xFFFFF;
                }
                while (this._sessions.ContainsKey(this._dispatcherSessionId));

                id = this._dispatcherSessionId;
                // Reserves the id with a null placeholder so that a concurrent accept cannot pick
                // it while the session is being built outside the lock.
                this._sessions.Add(id, null);
            }

            session = this.CreateSshSession(socket, id);
            if (session == null)
            {
                throw new NotSupportedException("Unable to create SshSession.");
            }
            s = new ThreadSession(session);
            // Tag links the connection back to its ThreadSession; the Error handler and
            // CreateAuthenticator cast Tag to get it.
            session.Tag = s;

            lock (this._lock)
            {
                this._sessions[id] = s;
            }
        }
        catch (Exception e)
        {
            this._server.WriteLogFormat(LogLevel.Info, "Error starting SSH session: {0}", new object[] { e });
            lock (this._lock)
            {
                // When the failure came before an id was reserved, id is still -1 and this removal
                // does nothing.
                this._sessions.Remove(id);
            }
            return;
        }

        try
        {
            this._server.WriteLogForType(LogLevel.Info, this._logSource, id, "Negotiating algorithms with {0}.", new object[] { ep });
            session.LogWriter = this._server.LogWriter;
            // Subscribed before Connect so that an error raised during negotiation still reaches
            // the handler that removes the session.
            session.Error += SftpSession_Negotiate;
            session.Connect();
        }
        catch (Exception e)
        {
            lock (this._lock)
            {
                this._sessions.Remove(id);
            }

            var socketException = e as SocketException;
            // Only a SocketException has an error code; any other exception gets 0 and is reported
            // as an error.
            int errorCode = socketException == null ? 0 : NetworkHelper.ErrorCode(socketException);
            // The two codes this treats as the client having closed the socket are logged at Info
            // and not raised as errors.
            if (errorCode == 10053 || errorCode == 10054)
            {
                // do not treat closed socket as an error
                this._server.WriteLogForType(LogLevel.Info, this._logSource, id, "Unable to negotiate, the connection {0} was closed by a client.", new object[] { ep });
                return;
            }
            this._server.InvokeErrorOccurred(s, this._logSource, e);
        }
    }

    /// <summary>
    /// Handles a session's Error event, which also marks its end. It removes the session's table
    /// entry keyed by the connection's ConnectionId, reports the exception unless it is null or a
    /// retryable ProtocolException, logs, and then raises session closing. A null Value is a close
    /// without an error.
    /// </summary>
    private void SftpSession_Negotiate(object sender, ValueEventArgs<Exception> e)
    {
        ISshConnection connection = (ISshConnection)sender;
        ThreadSession session = (ThreadSession)connection.Tag;
        var id = connection.ConnectionId;

        lock (this._lock)
        {
            this._sessions.Remove(id);
        }

        Exception error = e.Value;
        var protocolException = error as ProtocolException;
        // Example: a ProtocolException with IsRetryable true is not reported; one with IsRetryable
        // false, or any other exception type, is reported.
        if (error != null && (protocolException == null || !protocolException.IsRetryable))
            this._server.InvokeErrorOccurred(session, this._logSource, e.Value);

        this._server.WriteLogForType(LogLevel.Info, this._logSource, id, "Negotiating algorithms with {0} finished.", new object[] { session.RemoteEndPoint });

        this._server.InvokeSessionClosing(session);
    }

    /// <summary>
    /// Builds the concrete session from the server options and this dispatcher's settings; the
    /// provider passed in answers the session's algorithm and authentication queries.
    /// </summary>
    private ISshConnection CreateSshSession(Socket socket, int id)
    {
        SshSession session = new SshSession(socket, this._logSource, this._parentSessionId, id, this._algorithmProvider);
        session.UserName = this._server.Options.ServerName;
        // The version string comes from AlgorithmSettings and the assembly version of this type.
        session.ClientVersion = this._algorithmSettings.GetSoftwareVersionString(StringLookup.GetString(12785), CoreUtilities.GetTypeAssemblyVersion(this.GetType()));
        session.RetryCount = this._server.Options.RetryCount;
        session.RekeyByteLimit = this._server.Options.ConnectionWindowSize;
        session.RekeyIntervalSeconds = this._server.Options.RekeyIntervalSeconds;
        session.KeepAliveInterval = this._server.Options.KeepAliveInterval;
        session.UseDataTimeForKeepAlive = this._server.Options.UseDataTimeForKeepAlive;
        session.KeepAliveFailureCount = this._server.Options.IdleTimeoutSeconds;
        session.ServerSide = this._server.Options.ServerSide;
        return session;
    }

    /// <summary>
    /// Returns the first private key in the server's list that fits the requested type, or null.
    /// The Certificate flag selects keys that carry a certificate and is then cleared from alg.
    /// Keys with a certificate match only RSA or DSA certificates whose algorithm agrees with alg;
    /// keys without one must match alg exactly.
    /// </summary>
    private SshPrivateKey GetKeyForAlgorithm(SshHostKeyAlgorithm alg)
    {
        // Example: alg = RSA | Certificate gives needsCert true and alg RSA, so keys without a
        // certificate are skipped and the first key with an RSA certificate is returned.
        bool needsCert = (alg & SshHostKeyAlgorithm.Certificate) == SshHostKeyAlgorithm.Certificate;
        alg &= ~SshHostKeyAlgorithm.Certificate;

        foreach (SshPrivateKey key in this._server.PrivateKeys)
        {
            Rebex.Security.Certificates.Certificate cert = key.Certificate;
            if (cert != null)
            {
                if (!needsCert)
                    continue;
                switch (cert.KeyAlgorithm)
                {
                    case Rebex.Security.Certificates.KeyAlgorithm.RSA:
                        if (alg != SshHostKeyAlgorithm.RSA)
                            continue;
                        break;
                    case Rebex.Security.Certificates.KeyAlgorithm.DSA:
                        if (alg != SshHostKeyAlgorithm.DSS)
                            continue;
                        break;
                    // Certificate keys of any other algorithm are never chosen.
                    default:
                        continue;
                }
            }
            else
            {
                // With a plain request, keys that carry a certificate were already skipped above,
                // so only bare keys of the exact type match here.
                if (needsCert || key.KeyAlgorithm != alg)
                    continue;
            }
            return key;
        }
        return null;
    }

    internal DiffieHellmanPool KeyStore
    {
        get { return this._keyStore; }
        // Assigning null restores a fresh default pool, so readers never see null.
        set { this._keyStore = value ?? new DiffieHellmanPool(); }
    }

    internal SshSettings AlgorithmSettings
    {
        get { return this._algorithmSettings; }
        // Assigning null restores default settings, so every provider method can read settings
        // without a null check.
        set { this._algorithmSettings = value ?? new SshSettings(); }
    }

    /// <summary>
    /// Returns a copy taken under the lock, with reserved placeholders left out, so callers can
    /// iterate and close sessions while the table changes.
    /// </summary>
    internal override IEnumerable<ThreadSession> EnumerateSessions()
    {
        var list = new List<ThreadSession>();
        lock (this._lock)
        {
            foreach (var session in this._sessions.Values)
            {
                if (session != null)
                    list.Add(session);
            }
        }
        return list;
    }

    /// <summary>
    /// Adapts a private key to IKeyMaterial and pins the signature algorithm name chosen during
    /// negotiation, so every SignData call signs under that name.
    /// </summary>
    private class PrivateKeySigner : IKeyMaterial
    {
        private readonly SshPrivateKey signingKey;
        private readonly string _algorithmName;

        public PrivateKeySigner(SshPrivateKey key, string algorithmName)
        {
            this.signingKey = key;
            this._algorithmName = algorithmName;
        }

        public byte[] GetPublicKeyBlob()
        {
            return this.signingKey.GetPublicKeyBlob();
        }

        public byte[] SignData(byte[] data)
        {
            return this.signingKey.SignData(data, this._algorithmName, false);
        }
    }

    /// <summary>
    /// Serves as the factory and algorithm registry for every session. Each method reads the
    /// parent's AlgorithmSettings at call time, so replacing the settings affects negotiations that
    /// begin afterwards. Names it offers and names it can build objects for are kept separate: a
    /// Get...Algorithms list is offered, and the matching Create... method turns the agreed name
    /// into an object.
    /// </summary>
    private class ServerAlgorithmProvider : ISshClientFactory, IAlgorithmRegistry
    {
        private readonly ServerHost _server;
        private readonly SshServerHost _parent;

        public ServerAlgorithmProvider(ServerHost server, SshServerHost parent)
        {
            this._server = server;
            this._parent = parent;
        }

        /// <summary>
        /// Refuses group sizes below the settings threshold. Example: with a threshold of 2048, a
        /// request for 1024 returns false with default parameters, while 3072 returns parameters
        /// from the key store.
        /// </summary>
        bool IAlgorithmRegistry.TryGetGroupParameters(int minBits, out DiffieHellmanParameters parameters)
        {
            SshSettings settings = this._parent.AlgorithmSettings;
            if (minBits < settings.ReceiveBufferSize)
            {
                parameters = default(DiffieHellmanParameters);
                return false;
            }

            parameters = this._parent.KeyStore.GetParameters(minBits);
            return true;
        }

        int[] IAlgorithmRegistry.GetGroupSizes()
        {
            // Offers only pool sizes at or above the same ReceiveBufferSize threshold.
            return this._parent.KeyStore.GetSizesBelow(this._parent.AlgorithmSettings.ReceiveBufferSize);
        }

        /// <summary>
        /// Offers host key algorithms only for keys the server holds. Bare keys contribute their
        /// own algorithm flag; certificate keys contribute RSA or DSS and are otherwise ignored.
        /// The two flag sets go to the settings, which build the name list.
        /// </summary>
        string[] IAlgorithmRegistry.GetHostKeyAlgorithms()
        {
            var settings = this._parent.AlgorithmSettings;
            SshHostKeyAlgorithm builtInHostKeyTypes = SshHostKeyAlgorithm.None;
            SshHostKeyAlgorithm certificateKeyTypes = SshHostKeyAlgorithm.None;
            foreach (SshPrivateKey key in this._server.PrivateKeys)
            {
                var certificate = key.Certificate;
                if (certificate == null)
                    builtInHostKeyTypes |= key.KeyAlgorithm;
                else
                {
                    switch (certificate.KeyAlgorithm)
                    {
                        case Rebex.Security.Certificates.KeyAlgorithm.RSA:
                            certificateKeyTypes |= SshHostKeyAlgorithm.RSA;
                            break;
                        case Rebex.Security.Certificates.KeyAlgorithm.DSA:
                            certificateKeyTypes |= SshHostKeyAlgorithm.DSS;
                            break;
                    }
                }
            }
            return settings.BuildHostKeyNames(false, builtInHostKeyTypes, certificateKeyTypes);
        }

        IKeyMaterial IAlgorithmRegistry.GetHostKey(string alg)
        {
            // The name is the one picked from the list above; when no key matches, the signer
            // wraps a null key.
            SshPrivateKey provider = GetHostKeyProvider(alg);
            return new PrivateKeySigner(provider, alg);
        }

        /// <summary>
        /// Maps a negotiated host key name to the flags used by GetKeyForAlgorithm. Several names
        /// lead to the same RSA lookup; the certificate names add the Certificate flag. Null and
        /// unrecognised names give null.
        /// </summary>
        private SshPrivateKey GetHostKeyProvider(string alg)
        {
            if (alg == null)
                return null;

            if (alg == StringLookup.GetString(22346)
                || alg == StringLookup.GetString(22359)
                || alg == StringLookup.GetString(22397)
                || alg == StringLookup.GetString(22367))
                return this._parent.GetKeyForAlgorithm(SshHostKeyAlgorithm.RSA);
            if (alg == StringLookup.GetString(22374))
                return this._parent.GetKeyForAlgorithm(SshHostKeyAlgorithm.DSS);
            if (alg == StringLookup.GetString(22334)
                || alg == StringLookup.GetString(22302))
                return this._parent.GetKeyForAlgorithm(SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate);
            if (alg == StringLookup.GetString(22286))
                return this._parent.GetKeyForAlgorithm(SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate);
            if (alg == StringLookup.GetString(22495))
                return this._parent.GetKeyForAlgorithm(SshHostKeyAlgorithm.ED25519);
            if (alg == StringLookup.GetString(22483))
                return this._parent.GetKeyForAlgorithm(SshHostKeyAlgorithm.ECDsaNistP256);
            if (alg == StringLookup.GetString(22527))
                return this._parent.GetKeyForAlgorithm(SshHostKeyAlgorithm.ECDsaNistP384);
            if (alg == StringLookup.GetString(22507))
                return this._parent.GetKeyForAlgorithm(SshHostKeyAlgorithm.ECDsaNistP521);

            return null;
        }

        ISshKeyHandler ISshClientFactory.CreateAuthenticator(ISshConnection connection, EndPoint remoteEndPoint, string serviceName, string userName)
        {
            // Tag was set to the ThreadSession in AcceptSocket before Connect, so it is available
            // here.
            ThreadSession session = (ThreadSession)connection.Tag;
            return new SshAuthenticator(this._server, this._parent, session, remoteEndPoint, serviceName, userName);
        }

        IAlgorithmRegistry ISshClientFactory.GetAlgorithmRegistry()
        {
            return this;
        }

        /// <summary>
        /// Builds the offered ciphers in a fixed order: CTR modes, then CBC, then RC4, each gated
        /// by algorithm flags. When the settings supply an override list, the result keeps only
        /// names present in both lists, in the override list's order.
        /// </summary>
        string[] IAlgorithmRegistry.GetEncryptionAlgorithms()
        {
            SshSettings settings = this._parent.AlgorithmSettings;
            var serverCaps = settings.GetEncryptionNameOverrides();

            var enabled = new List<string>();
            var cbc = (settings.EncryptionMode & SshEncryptionMode.CBC) != 0;

            if ((settings.EncryptionMode & SshEncryptionMode.CTR) != 0)
            {
                if ((settings.EncryptionAlgorithms & SshEncryptionAlgorithm.AES) != 0)
                {
                    enabled.AddRange(new string[] { "aes128-ctr", "aes256-ctr", "aes192-ctr" });
                }
                if ((settings.EncryptionAlgorithms & SshEncryptionAlgorithm.TripleDES) != 0)
                {
                    enabled.AddRange(new string[] { "3des-ctr" });
                }
                if ((settings.EncryptionAlgorithms & SshEncryptionAlgorithm.Twofish) != 0)
                {
                    enabled.AddRange(new string[] { "twofish128-ctr", "twofish256-ctr", "twofish192-ctr" });
                }
                if ((settings.EncryptionAlgorithms & SshEncryptionAlgorithm.Blowfish) != 0)
                {
                    enabled.AddRange(new string[] { "blowfish-ctr" });
                }
            }

            if (cbc)
            {
                if ((settings.EncryptionAlgorithms & SshEncryptionAlgorithm.AES) != 0)
                {
                    enabled.AddRange(new string[] { "aes128-cbc", "aes256-cbc", "aes192-cbc" });
                }
                if ((settings.EncryptionAlgorithms & SshEncryptionAlgorithm.TripleDES) != 0)
                {
                    enabled.AddRange(new string[] { "3des-cbc" });
                }
                if ((settings.EncryptionAlgorithms & SshEncryptionAlgorithm.Twofish) != 0)
                {
                    enabled.AddRange(new string[] { "twofish128-cbc", "twofish256-cbc", "twofish192-cbc", "twofish-cbc" });
                }
                if ((settings.EncryptionAlgorithms & SshEncryptionAlgorithm.Blowfish) != 0)
                {
                    enabled.AddRange(new string[] { "blowfish-cbc" });
                }
            }
            if ((settings.EncryptionAlgorithms & SshEncryptionAlgorithm.RC4) != 0)
            {
                enabled.AddRange(new string[] { "arcfour", "arcfour128" });
                // arcfour256 can only be offered when an override list exists and names it.
                if (serverCaps != null && Array.IndexOf(serverCaps, "arcfour256") >= 0)
                    enabled.Add("arcfour256");
            }
            // filter unsupported
            if (serverCaps != null)
            {
                // Example: overrides {"aes256-ctr", "arcfour256"} with AES and RC4 enabled in CTR
                // mode yield {"aes256-ctr", "arcfour256"}; with no overrides the full list is
                // returned, and with no flags set it is empty.
                var supported = new List<string>();
                foreach (string item in serverCaps)
                {
                    if (enabled.Contains(item))
                        supported.Add(item);
                }
                enabled = supported;
            }
            return enabled.ToArray();
        }

        CipherDescriptor IAlgorithmRegistry.CreateCipher(string name, bool encrypt)
        {
            // A null name gives null; any other name is passed to CipherDescriptor unchecked.
            if (name == null)
                return null;
            return new CipherDescriptor(name, encrypt);
        }

        string[] IAlgorithmRegistry.GetMacAlgorithms()
        {
            SshSettings settings = this._parent.AlgorithmSettings;
            return settings.BuildMacNames(null, false, true);
        }

        /// <summary>
        /// Maps a negotiated MAC name to an HMAC whose key length equals the hash output size: 20
        /// bytes for SHA-1, 16 for MD5, 32 for SHA-256 and 64 for SHA-512. An unknown name gives
        /// null with keySize 0.
        /// </summary>
        HashComputer2 IAlgorithmRegistry.CreateMac(string name, out int keySize)
        {
            HashingAlgorithmId algorithm;
            switch (name)
            {
                case "hmac-sha1":
                    keySize = 20;
                    algorithm = HashingAlgorithmId.SHA1;
                    break;
                case "hmac-md5":
                    keySize = 16;
                    algorithm = HashingAlgorithmId.MD5;
                    break;
                case "hmac-sha2-256":
                    keySize = 32;
                    algorithm = HashingAlgorithmId.SHA256;
                    break;
                case "hmac-sha2-512":
                    keySize = 64;
                    algorithm = HashingAlgorithmId.SHA512;
                    break;
                default:
                    keySize = 0;
                    return null;
            }
            return new HashComputer2(algorithm) { State = ChannelMode.Hmac };
        }

        string[] IAlgorithmRegistry.GetKeyExchangeAlgorithms()
        {
            SshSettings settings = this._parent.AlgorithmSettings;
            return settings.GetKeyExchangeNames(false);
        }

        /// <summary>
        /// Picks the exchange hash from the key exchange name: the sha1 group methods use SHA-1,
        /// nistp384 uses SHA-384, the sha512 groups and nistp521 use SHA-512, and the rest listed
        /// use SHA-256. Unlisted names give null.
        /// </summary>
        HashComputer2 IAlgorithmRegistry.CreateKeyExchangeHash(string name)
        {
            switch (name)
            {
                case "diffie-hellman-group1-sha1":
                case "diffie-hellman-group14-sha1":
                case "diffie-hellman-group-exchange-sha1":
                    return new HashComputer2(HashingAlgorithmId.SHA1);
                case "diffie-hellman-group14-sha256":
                case "ecdh-sha2-nistp256":
                case "curve25519-sha256":
                case "curve25519-sha256@libssh.org":
                case "diffie-hellman-group-exchange-sha256":
                    return new HashComputer2(HashingAlgorithmId.SHA256);
                case "ecdh-sha2-nistp384":
                    return new HashComputer2(HashingAlgorithmId.SHA384);
                case "diffie-hellman-group16-sha512":
                case "ecdh-sha2-nistp521":
                case "diffie-hellman-group18-sha512":
                    return new HashComputer2(HashingAlgorithmId.SHA512);
                default:
                    return null;
            }
        }

        string[] IAlgorithmRegistry.GetCompressionAlgorithms()
        {
            SshSettings settings = this._parent.AlgorithmSettings;
            // "none" is always offered first; zlib is added only when compression is enabled.
            var enabled = new List<string>((new[] { "none" }));
            if (settings.CompressionEnabled)
            {
                enabled.Add("zlib");
            }
            return enabled.ToArray();
        }

        /// <summary>
        /// Each call builds a new filter, reading the compression level from the settings at that
        /// moment. Any name but zlib gives null.
        /// </summary>
        IKeyAgreement IAlgorithmRegistry.CreateCompression(string name)
        {
            if (name != "zlib")
                return null;
            SshSettings settings = this._parent.AlgorithmSettings;
            return new CompressionFilter(settings.CompressionLevel);
        }

        /// <summary>
        /// Applies zlib to packet payloads. Both directions write into the same scratch buffer, so
        /// a buffer returned by Decompress stays valid only until the next Compress or Decompress
        /// call on this filter.
        /// </summary>
        internal class CompressionFilter : IKeyAgreement
        {
            private readonly BinaryBuffer _buffer;
            private readonly int _level;
            private DeflateCompressor _compressor;
            private Inflater _inflater;
            /// <summary>
            /// After the two-byte header has been written or skipped once, later calls neither
            /// write nor skip it.
            /// </summary>
            private bool _headerDone;

            public CompressionFilter(int level)
            {
                this._buffer = new BinaryBuffer();
                this._level = level;
            }

            /// <summary>
            /// Inflates one payload. The inflater is kept between calls, so the stream's state
            /// carries over from packet to packet. Output goes into the shared buffer, which is
            /// rewound to 0 for the caller.
            /// </summary>
            public BinaryBuffer Decompress(BinaryBuffer input)
            {
                if (this._inflater == null)
                    this._inflater = new Inflater();

                if (!this._headerDone)
                {
                    // skip the zlib header
                    input.ReadByte();
                    input.ReadByte();
                    this._headerDone = true;
                }

                this._buffer.Clear();
                // Input is taken from its current position to its end, after the header bytes read
                // above.
                this._inflater.SetInput(input.GetBuffer(), input.Position2, input.Length - input.Position2, ReadOptions.None);

                while (true)
                {
                    // Each pass fills the free space in the buffer. Once the inflater needs input,
                    // this packet's data is used up; until then the buffer grows by 4096 bytes and
                    // the pass repeats.
                    int count = this._inflater.Deflate(this._buffer.GetBuffer(), this._buffer.Position2, this._buffer.Capacity2 - this._buffer.Position2);
                    this._buffer.Position2 += count;
                    if (this._inflater.State == CompressionState.NeedsInput)
                        break;
                    this._buffer.EnsureCapacity(this._buffer.Capacity2 + 4096);
                }

                this._buffer.Position2 = 0;
                return this._buffer;
            }

            /// <summary>
            /// Compresses one payload into output. The source writes the plaintext into the scratch
            /// buffer, and the persistent compressor appends to output. A sync flush ends each
            /// packet's data, so the peer can decode it without waiting for later packets.
            /// </summary>
            public void Compress(IHandler source, BinaryBuffer output)
            {
                if (this._compressor == null)
                    this._compressor = new DeflateCompressor(this._level);

                if (!this._headerDone)
                {
                    // write the zlib header
                    output.WriteByte(120);
                    output.WriteByte(156);
                    this._headerDone = true;
                }

                this._buffer.Clear();
                source.Handle(this._buffer);
                this._compressor.SetInput(this._buffer.GetBuffer(), 0, this._buffer.Length, ReadOptions.SyncFlush);

                while (true)
                {
                    // Writes into the free space after output's position and advances it; while
                    // the compressor still holds data, output grows by 4096 bytes and the loop
                    // runs again.
                    int count = this._compressor.Deflate(output.GetBuffer(), output.Position2, output.Capacity2 - output.Position2);
                    output.Position2 += count;
                    if (this._compressor.State == CompressionState.NeedsInput)
                        return;
                    output.EnsureCapacity(output.Capacity2 + 4096);
                }
            }
        }
    }
}
