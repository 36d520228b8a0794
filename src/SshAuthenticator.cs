/*
 * Decides which authentication method names a connection may use and checks credentials against
 * the server. The constructor first sets enabled from the service name. It then builds the method
 * list from the flags returned by server.InvokeSessionStarting, limited to the AuthFlags the
 * handler supports. Password and key attempts go to server.InvokeAuthentication. A returned
 * UserAccount yields settings that wrap an AuthChallenge, while a partial result yields settings
 * naming the other methods still needed. partialSuccess carries that partial state into the next
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
internal class SshAuthenticator : ISshKeyHandler {
    private readonly ServerHost server;
    private readonly SessionHandlerBase handler;
    private readonly ThreadSession session;
    private readonly System.Net.EndPoint remoteEndPoint;
    private readonly string serviceName;
    private readonly string userName;
    private readonly bool enabled;
    private readonly string[] allowedMethods;
    /// <summary>
    /// Set once a partial result has been returned, and passed by ref into each
    /// InvokeAuthentication call so the server sees the earlier partial success.
    /// </summary>
    private bool partialSuccess;
    public SshAuthenticator(ServerHost server, SessionHandlerBase handler, ThreadSession session, System.Net.EndPoint remoteEndPoint, string serviceName, string userName) {
        this.server = server;
        this.handler = handler;
        this.session = session;
        this.remoteEndPoint = remoteEndPoint;
        this.serviceName = serviceName;
        this.userName = userName;
        // enabled must be set before GetAllowedMethods runs; when disabled, that method returns an
        // empty list without calling InvokeSessionStarting.
        enabled = IsSupportedService(this.serviceName);
        allowedMethods = GetAllowedMethods();
    }
    private bool IsSupportedService(string service) {
        // Compares the serviceName field with a single string from StringLookup.
        return serviceName == StringLookup.GetString(15623);
    }
    private string[] GetAllowedMethods() {
        if (!enabled) {
            return new string[0];
        }
        FileAttributesFlags allowed = server.InvokeSessionStarting(session, userName);
        System.Collections.Generic.List<string> methods = new System.Collections.Generic.List<string>();
        SshServerHost host = handler as SshServerHost;
        // When handler is not an SshServerHost, all four AuthFlags count as supported; otherwise
        // the host's AlgorithmSettings decide.
        AuthFlags supported = host == null ? AuthFlags.Password | AuthFlags.PublicKey | AuthFlags.KeyboardInteractive | AuthFlags.Gssapi : host.AlgorithmSettings.AuthenticationMethods;
        // The Password flag from the session-start result unlocks two method names, and each also
        // needs its own AuthFlags bit.
        if ((allowed & FileAttributesFlags.Password) == FileAttributesFlags.Password) {
            if ((supported & AuthFlags.Password) != 0) {
                methods.Add(StringLookup.GetString(25626));
            }
            if ((supported & AuthFlags.KeyboardInteractive) != 0) {
                methods.Add(StringLookup.GetString(21110));
            }
        }
        if ((allowed & FileAttributesFlags.PublicKey) == FileAttributesFlags.PublicKey && (supported & AuthFlags.PublicKey) != 0) {
            methods.Add(StringLookup.GetString(21089));
        }
        return methods.ToArray();
    }
    bool ISshKeyHandler.IsServiceAllowed() {
        return enabled;
    }
    string[] ISshKeyHandler.GetAuthenticationMethods() {
        return allowedMethods;
    }
    ISshKeyStore ISshKeyHandler.Authenticate() {
        return null;
    }
    ISshKeyEnumerator ISshKeyHandler.CreateKeyboardInteractive() {
        return null;
    }
    bool ISshKeyHandler.ChangePassword(string oldPassword, string newPassword) {
        return false;
    }
    /// <summary>
    /// If the server rejects the password but reports partial success, and the name added for the
    /// PublicKey flag is allowed, the reply lists only that name and sets partialSuccess.
    /// </summary>
    KeyExchangeSettings ISshKeyHandler.Authenticate(string password) {
        if (!enabled) {
            return null;
        }
        bool partial = partialSuccess;
        UserAccount user = server.InvokeAuthentication(session, userName, password, null, ref partial);
        if (user != null) {
            return new KeyExchangeSettings(new SshAuthenticator.AuthChallenge(handler, session, user));
        }
        if (!partial || System.Array.IndexOf<string>(allowedMethods, StringLookup.GetString(21089)) < 0) {
            return null;
        }
        partialSuccess = true;
        return new KeyExchangeSettings(new string[] { StringLookup.GetString(21089) });
    }
    /// <summary>
    /// Any key passes this check while the authenticator is enabled; the real decision is made in
    /// Authenticate(SshPublicKey).
    /// </summary>
    bool ISshKeyHandler.IsKeyAcceptable(SshPublicKey key) {
        if (!enabled) {
            return false;
        }
        return true;
    }
    KeyExchangeSettings ISshKeyHandler.Authenticate(SshPublicKey key) {
        if (!enabled) {
            return null;
        }
        bool partial = partialSuccess;
        UserAccount user = server.InvokeAuthentication(session, userName, null, key, ref partial);
        if (user != null) {
            return new KeyExchangeSettings(new SshAuthenticator.AuthChallenge(handler, session, user));
        }
        if (!partial) {
            return null;
        }
        // After a partial key result, the reply lists whichever of the two Password-flag names are
        // allowed. If neither is allowed, the attempt fails.
        System.Collections.Generic.List<string> remaining = new System.Collections.Generic.List<string>();
        if (System.Array.IndexOf<string>(allowedMethods, StringLookup.GetString(25626)) >= 0) {
            remaining.Add(StringLookup.GetString(25626));
        }
        if (System.Array.IndexOf<string>(allowedMethods, StringLookup.GetString(21110)) >= 0) {
            remaining.Add(StringLookup.GetString(21110));
        }
        if (remaining.Count == 0) {
            return null;
        }
        partialSuccess = true;
        return new KeyExchangeSettings(remaining.ToArray());
    }
    /// <summary>
    /// Returned after success; it forwards handler and connection requests to the session handler
    /// together with the authenticated user.
    /// </summary>
    internal class AuthChallenge : ISshKeyStore {
        private readonly SessionHandlerBase handler;
        private readonly ThreadSession session;
        private readonly UserAccount user;
        public AuthChallenge(SessionHandlerBase handler, ThreadSession session, UserAccount user) {
            this.handler = handler;
            this.session = session;
            this.user = user;
        }
        ISshWriter ISshKeyStore.CreateHandler(string subsystem, string command, out string error) {
            return handler.OpenFile(user, session, subsystem, out error);
        }
        bool ISshKeyStore.TryConnect(string host, int port, System.Action<ISshWriter> callback) {
            return handler.TryOpenFile(user, session, host, port, callback);
        }
        object ISshKeyStore.GetUser() {
            return user;
        }
    }
}
