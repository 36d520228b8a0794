/*
 * Declares the server's shared state and raises its per-connection events. The Invoke methods copy
 * the event delegate to a local before testing it for null. They run handlers inside the session's
 * scope and log any exception a handler throws. A throwing handler yields a fallback: zero auth
 * flags, no user, or a refused connection. With no handler attached, defaults apply: the
 * configured Mode, a password check against accounts, and acceptance of every connection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;

using Rebex;
using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// Represents an isolated instance of a TinySftpServer.
/// </summary>
public partial class ServerHost : IDisposable
{
	/// <summary>
	/// Shared by all instances and incremented atomically in the constructor, so each server gets
	/// its own instanceId for log entries.
	/// </summary>
	static int instanceCounter;

	readonly object syncRoot;			// provides exclusive access to the server state
	readonly int instanceId;	// instance ID

	ILogWriter logWriter;	// instance-level log writer

	ServerSettings options;

	readonly PrivateKeyCollection privateKeys;

	/// <summary>
	/// Keys are compared with OrdinalIgnoreCase, so "Admin" and "admin" find the same account.
	/// </summary>
	readonly Dictionary<string, UserAccount> accounts;
	readonly EntryCollection entries;

	readonly List<NamedItem> endpoints;

	/// <summary>
	/// There is one listener per local endpoint. Several items can share it through its handler,
	/// while bindings records each endpoint and item pair.
	/// </summary>
	readonly Dictionary<IPEndPoint, ConnectionListener> listeners;
	readonly EndpointBindingCollection bindings;
	readonly List<SessionHandlerBase> handlers;

	readonly IEnumerable<ThreadSession> sessions;

	/// <summary>
	/// isStarted is read and written under syncRoot. Once isDisposed is true, ThrowIfDisposed makes
	/// listen, unlisten, start and stop fail.
	/// </summary>
	bool isStarted;
	bool isDisposed;


	// per-connection events

	/// <summary>
	/// Notifies about a new session on the server.
	/// </summary>
	public event EventHandler<AuthMethodsEventArgs> SessionStarting;

	/// <summary>
	/// Notifies about an authentication attempt on the server.
	/// </summary>
	public event EventHandler<PublicKeyEventArgs> AuthenticationRequested;

	/// <summary>
	/// Allows to accept or reject an incoming connection.
	/// </summary>
	public event EventHandler<ConnectionRequestEventArgs> ConnectionAccepting;

	/// <summary>
	/// Notifies about a closed session on the server.
	/// </summary>
	public event EventHandler<ConnectionAcceptedEventArgs> SessionClosing;

	/// <summary>
	/// Notifies about an error in a session.
	/// </summary>
	public event EventHandler<ExceptionEventArgs> ErrorOccurred;


	/// <summary>
	/// Returns server's ID.
	/// </summary>
	internal int InstanceId
	{
		get { return instanceId; }
	}

	internal void LogException(Exception ex)
	{
		WriteLogFormat(LogLevel.Error, "exception: {0}", ex);
	}

	internal FileAttributesFlags InvokeSessionStarting(ThreadSession session, string userName)
	{
		AuthMethodsEventArgs args;

		// The value starts from the configured Mode, and a handler may replace it through
		// PartialMethods.
		FileAttributesFlags methods = options.Mode;

		EventHandler<AuthMethodsEventArgs> eSessionStarting = SessionStarting;

		if (eSessionStarting == null)
			return methods;

		args = new AuthMethodsEventArgs(userName, session, entries, methods);

		using (session.EnterScope())
		{
			try
			{
				eSessionStarting(this, args);
				methods = args.PartialMethods;
			}
			catch (Exception ex)
			{
				LogException(ex);
				// A throwing handler yields the zero flags value instead of the configured Mode.
				return default(FileAttributesFlags);
			}
		}

		return methods;
	}

	internal UserAccount InvokeAuthentication(ThreadSession session, string userName, string password, SshPublicKey publicKey, ref bool isCompleted)
	{
		UserAccount user = null;
		object state = null;

		EventHandler<PublicKeyEventArgs> handler = AuthenticationRequested;

		if (handler == null)
		{
			// TryGetValue leaves user null for an unknown name, and a known name with a wrong
			// password is also turned into null below.
			accounts.TryGetValue(userName, out user);

			if ((user != null) && (!user.VerifyPassword(password)))
				user = null;		// user recognized but the password was not matched

			isCompleted = false;
		}
		else
		{
			PublicKeyEventArgs args = new PublicKeyEventArgs(userName, session, entries, password, publicKey, isCompleted);

			using (session.EnterScope())
			{
				try
				{
					handler(this, args);
				}
				catch (Exception ex)
				{
					LogException(ex);
					return null;
				}
			}

			user = args.Transport;
			state = args.State;
			isCompleted = args.IsCompleted;
		}

		// Tag is overwritten on every attempt, and is set to null when no handler is attached.
		session.Tag = state;

		// The log distinguishes three outcomes: the user was accepted, the attempt completed
		// without a user, or neither.
		if (user != null)
			WriteLogForType(LogLevel.Info, GetType(), session.SessionId, StringLookup.GetString(116721), userName);
		else if (isCompleted)
			WriteLogForType(LogLevel.Info, GetType(), session.SessionId, StringLookup.GetString(116621), userName);
		else
			WriteLogForType(LogLevel.Info, GetType(), session.SessionId, StringLookup.GetString(114783), userName);

		return user;
	}

	internal bool InvokeConnectionAccepting(EndPoint remoteEndPoint)
	{
		ConnectionRequestEventArgs args;

		EventHandler<ConnectionRequestEventArgs> handler = ConnectionAccepting;

		if (handler == null)
			return true;

		args = new ConnectionRequestEventArgs(remoteEndPoint);
		try
		{
			handler(this, args);
		}
		catch (Exception ex)
		{
			LogException(ex);
			// A throwing handler refuses the connection.
			return false;
		}

		return args.Allowed;
	}

	internal void InvokeSessionClosing(ThreadSession session)
	{
		ConnectionAcceptedEventArgs args;

		EventHandler<ConnectionAcceptedEventArgs> handler = SessionClosing;

		if (handler == null)
			return;

		args = new ConnectionAcceptedEventArgs(session);

		using (session.EnterScope())
		{
			try
			{
				handler(this, args);
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}
	}

	internal void InvokeErrorOccurred(ThreadSession session, Type type, Exception error)
	{
		// The outer catch swallows everything, including failures while logging, so error
		// reporting never throws back into the session code.
		try
		{
			WriteLogForType(LogLevel.Error, type, session.SessionId, StringLookup.GetString(114814), error);

			EventHandler<ExceptionEventArgs> eError = ErrorOccurred;

			if (eError == null)
				return;

			ExceptionEventArgs args = new ExceptionEventArgs(session, type, error);

			using (session.EnterScope())
			{
				try
				{
					eError(this, args);
				}
				catch (Exception ex)
				{
					LogException(ex);
				}
			}
		}
		catch
		{
		}
	}
}
