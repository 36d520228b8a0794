/*
 * Adds settings, a user list, protocol listeners and five lock-free events on top of ServerHost.
 * One SftpSession object holds the settings; its Buffer and DhGroups values are copied into each
 * SSH listener when it is added and again by ApplyOptionsToAll. The StartListening methods turn a
 * ServerProtocol into a new handler and pass it to the base listen methods. Each Raise method
 * copies its delegate field, runs the handlers inside the session's scope and logs any exception
 * instead of throwing it. The remaining helpers choose a name, flag, file system or encoding from
 * the settings.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace Rebex.Net
{
	/// <summary>
	///   Server host that holds the settings, the user accounts and the session events.
	/// </summary>
	public class ProtocolHost : ServerHost
	{
		#region Default and User Settings

		/// <summary>
		/// The one settings instance. The constructor also assigns it to Options, so Options and
		/// Options2 return the same object.
		/// </summary>
		private readonly SftpSession settings;
		private readonly UserCollection users;

		/// <summary>
		///   Initializes a new instance of the <see cref="ProtocolHost" /> class.
		/// </summary>
		public ProtocolHost()
		{
			// The check runs before any field is set, so an unsupported platform fails before any
			// settings or user list exists.
			CoreUtilities.ThrowIfUnsupportedPlatform();
			this.settings = new SftpSession(this);
			this.Options = this.settings;
			// Users live in the AccountsByName dictionary, so adding or removing a user here
			// changes that dictionary as well.
			this.users = new UserCollection(AccountsByName);
		}


		/// <summary>
		///   Gets the settings of the server.
		/// </summary>
		public SftpSession Options2
		{
			// Returns the same object that the constructor put in Options, so a change made
			// through either property is seen by both.
			get { return this.settings; }
		}


		/// <summary>
		///   Gets the collection of configured users.
		/// </summary>
		/// <value>The collection of configured users.</value>
		public UserCollection Users
		{
			get { return this.users; }
		}

		#endregion

		#region Listening

		private static NamedItem CreateHandler(ServerProtocol protocol)
		{
			// Each call returns a new handler. An unknown enum value throws out-of-range, so the
			// StartListening methods fail before any base listen method is called.
			switch (protocol)
			{
				case ServerProtocol.Sftp: return new FileLoader();
				case ServerProtocol.Scp: return new DefaultKeyLoader();
				case ServerProtocol.Shell: return new KeyLoader();
				case ServerProtocol.Tunneling: return new NullLoader();
				default: throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(130559), protocol, StringLookup.GetString(115206));
			}
		}


		/// <summary>
		///   Begins listening for connections.
		/// </summary>
		/// <param name="protocol">Protocol to use.</param>
		public void StartListening(ServerProtocol protocol)
		{
			// The handler is built first, so an invalid protocol throws and no listener is
			// started.
			Listen(CreateHandler(protocol));
		}


		/// <summary>
		///   Begins listening for connections on the specified port.
		/// </summary>
		/// <param name="port">Port number.</param>
		/// <param name="protocol">Protocol to use.</param>
		public void StartListeningOnPort(int port, ServerProtocol protocol)
		{
			ListenOnPort(port, CreateHandler(protocol));
		}


		/// <summary>
		///   Begins listening for connections on the specified end point.
		/// </summary>
		/// <param name="endpoint">Local end point.</param>
		/// <param name="protocol">Protocol to use.</param>
		public void StartListeningOnEndPoint(IPEndPoint endpoint, ServerProtocol protocol)
		{
			ListenOn(endpoint, CreateHandler(protocol));
		}


		/// <summary>
		/// Listeners that are not SSH hosts are ignored. SSH hosts get the current algorithm
		/// settings and key store; later changes reach listeners that already exist only through
		/// ApplyOptionsToAll.
		/// </summary>
		internal override void OnListenerAdded(SessionHandlerBase listener)
		{
			var ssh_host = listener as SshServerHost;
			if (ssh_host == null)
				return;

			ssh_host.AlgorithmSettings = this.settings.Buffer;
			ssh_host.KeyStore = this.settings.DhGroups;
		}

		#endregion

		#region RequestReceived Event

		/// <summary>
		/// Holds the combined delegate of all subscribers; null means nobody is subscribed.
		/// </summary>
		private EventHandler<ProgressEventArgs> m_requestReceivedEvent;


		/// <summary>
		///   Occurs when a request is received.
		/// </summary>
		public event EventHandler<ProgressEventArgs> RequestReceived
		{
			// Lock-free add. Read the field, build the combined delegate, and store it only if the
			// field still holds what was read. If another thread changed the field in between, the
			// loop retries with the new value. Example: two threads both read null; the first
			// stores its handler, the second's exchange finds that handler instead of null, so it
			// combines again and keeps both.
			add
			{
				EventHandler<ProgressEventArgs> stored_handler;
				EventHandler<ProgressEventArgs> handler_combination;
				do
				{
					stored_handler = m_requestReceivedEvent;
					handler_combination = (EventHandler<ProgressEventArgs>)Delegate.Combine(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_requestReceivedEvent, handler_combination, stored_handler), stored_handler));
			}
			// Same retry loop with Delegate.Remove. Removing a handler that was never added leaves
			// the list unchanged.
			remove
			{
				EventHandler<ProgressEventArgs> stored_handler;
				EventHandler<ProgressEventArgs> handler_combination;
				do
				{
					stored_handler = m_requestReceivedEvent;
					handler_combination = (EventHandler<ProgressEventArgs>)Delegate.Remove(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_requestReceivedEvent, handler_combination, stored_handler), stored_handler));
			}
		}


		/// <summary>
		///   Raises the <see cref="RequestReceived" /> event.
		/// </summary>
		internal virtual void RaiseRequestReceived(ThreadSession session, UserHomeAccount user, MappedPath path, long value)
		{
			// A local copy is taken, so an unsubscribe on another thread after the null check
			// cannot make the call below run on null.
			var handler = m_requestReceivedEvent;
			if (handler != null)
			{
				// The arguments are built only when at least one subscriber exists.
				var args = new ProgressEventArgs(session, user, path, value);
				// Handlers run inside the session's scope. The using block ends the scope even if
				// a handler throws.
				using (session.EnterScope())
				{
					try
					{
						handler(this, args);
					}
					catch (Exception e)
					{
						// A handler's exception is logged and never reaches the caller, which only
						// learns that the event was raised.
						LogException(e);
					}
				}
			}
		}

		#endregion

		#region ResponseSent Event

		private EventHandler<ProgressEventArgs> m_responseSentEvent;


		/// <summary>
		///   Occurs when a response is sent.
		/// </summary>
		public event EventHandler<ProgressEventArgs> ResponseSent
		{
			add
			{
				EventHandler<ProgressEventArgs> stored_handler;
				EventHandler<ProgressEventArgs> handler_combination;
				do
				{
					stored_handler = m_responseSentEvent;
					handler_combination = (EventHandler<ProgressEventArgs>)Delegate.Combine(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_responseSentEvent, handler_combination, stored_handler), stored_handler));
			}
			remove
			{
				EventHandler<ProgressEventArgs> stored_handler;
				EventHandler<ProgressEventArgs> handler_combination;
				do
				{
					stored_handler = m_responseSentEvent;
					handler_combination = (EventHandler<ProgressEventArgs>)Delegate.Remove(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_responseSentEvent, handler_combination, stored_handler), stored_handler));
			}
		}


		/// <summary>
		///   Raises the <see cref="ResponseSent" /> event.
		/// </summary>
		internal virtual void RaiseResponseSent(ThreadSession session, UserHomeAccount user, MappedPath path, long value)
		{
			// Same snapshot, scope and logging pattern as RaiseRequestReceived.
			var handler = m_responseSentEvent;
			if (handler != null)
			{
				var args = new ProgressEventArgs(session, user, path, value);
				using (session.EnterScope())
				{
					try
					{
						handler(this, args);
					}
					catch (Exception e)
					{
						LogException(e);
					}
				}
			}
		}


		/// <summary>
		///   Determines whether <see cref="ResponseSent" /> event is used.
		/// </summary>
		internal bool HasResponseSentHandlers
		{
			// True only while at least one handler is subscribed. It reads the field without a
			// lock, so it reflects that moment only.
			get { return m_responseSentEvent != null; }
		}

		#endregion

		#region Authenticating Event

		private EventHandler<MatchEventArgs> m_authenticatingEvent;


		/// <summary>
		///   Occurs when an action of a user is checked.
		/// </summary>
		public event EventHandler<MatchEventArgs> Authenticating
		{
			add
			{
				EventHandler<MatchEventArgs> stored_handler;
				EventHandler<MatchEventArgs> handler_combination;
				do
				{
					stored_handler = m_authenticatingEvent;
					handler_combination = (EventHandler<MatchEventArgs>)Delegate.Combine(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_authenticatingEvent, handler_combination, stored_handler), stored_handler));
			}
			remove
			{
				EventHandler<MatchEventArgs> stored_handler;
				EventHandler<MatchEventArgs> handler_combination;
				do
				{
					stored_handler = m_authenticatingEvent;
					handler_combination = (EventHandler<MatchEventArgs>)Delegate.Remove(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_authenticatingEvent, handler_combination, stored_handler), stored_handler));
			}
		}


		/// <summary>
		///   Raises the <see cref="Authenticating" /> event.
		/// </summary>
		/// <returns><c>true</c> if no handler is attached or the handler matched; otherwise, <c>false</c>.</returns>
		internal virtual bool RaiseAuthenticating(ThreadSession session, UserHomeAccount user, MappedPath path, ActionFlags flags, FileActionKind kind)
		{
			// With no subscriber this returns true, so the checked action is allowed by default.
			var handler = m_authenticatingEvent;
			if (handler == null)
				return true;

			var args = new MatchEventArgs(session, user, path, flags, kind);
			using (session.EnterScope())
			{
				try
				{
					handler(this, args);
				}
				catch (Exception e)
				{
					LogException(e);
					// A failing handler counts as no match, so the action is refused.
					return false;
				}
				// Every subscriber in the multicast delegate gets the same args object in turn, so
				// the IsMatched value left by the last one to set it decides the result.
				return args.IsMatched;
			}
		}


		/// <summary>
		///   Determines whether <see cref="Authenticating" /> event is used.
		/// </summary>
		internal bool HasAuthenticatingHandlers
		{
			get { return m_authenticatingEvent != null; }
		}

		#endregion

		#region ErrorOccurred Event

		private EventHandler<ExecuteCommandEventArgs> m_errorOccurredEvent;


		/// <summary>
		///   Occurs when an error occurs.
		/// </summary>
		public event EventHandler<ExecuteCommandEventArgs> ErrorOccurred2
		{
			add
			{
				EventHandler<ExecuteCommandEventArgs> stored_handler;
				EventHandler<ExecuteCommandEventArgs> handler_combination;
				do
				{
					stored_handler = m_errorOccurredEvent;
					handler_combination = (EventHandler<ExecuteCommandEventArgs>)Delegate.Combine(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_errorOccurredEvent, handler_combination, stored_handler), stored_handler));
			}
			remove
			{
				EventHandler<ExecuteCommandEventArgs> stored_handler;
				EventHandler<ExecuteCommandEventArgs> handler_combination;
				do
				{
					stored_handler = m_errorOccurredEvent;
					handler_combination = (EventHandler<ExecuteCommandEventArgs>)Delegate.Remove(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_errorOccurredEvent, handler_combination, stored_handler), stored_handler));
			}
		}


		/// <summary>
		///   Raises the <see cref="ErrorOccurred2" /> event.
		/// </summary>
		/// <returns><c>true</c> if a handler was called without failing; otherwise, <c>false</c>.</returns>
		internal virtual bool RaiseErrorOccurred(ThreadSession session, ExecuteCommandEventArgs args)
		{
			// Unlike the other Raise methods, having no subscriber returns false. True means a
			// handler ran to completion without throwing.
			var handler = m_errorOccurredEvent;
			if (handler == null)
				return false;

			using (session.EnterScope())
			{
				try
				{
					handler(this, args);
				}
				catch (Exception e)
				{
					LogException(e);
					return false;
				}
				return true;
			}
		}

		#endregion

		#region ClientDisconnected Event

		private EventHandler<StatusEventArgs> m_clientDisconnectedEvent;


		/// <summary>
		///   Occurs when a client disconnects.
		/// </summary>
		public event EventHandler<StatusEventArgs> ClientDisconnected
		{
			add
			{
				EventHandler<StatusEventArgs> stored_handler;
				EventHandler<StatusEventArgs> handler_combination;
				do
				{
					stored_handler = m_clientDisconnectedEvent;
					handler_combination = (EventHandler<StatusEventArgs>)Delegate.Combine(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_clientDisconnectedEvent, handler_combination, stored_handler), stored_handler));
			}
			remove
			{
				EventHandler<StatusEventArgs> stored_handler;
				EventHandler<StatusEventArgs> handler_combination;
				do
				{
					stored_handler = m_clientDisconnectedEvent;
					handler_combination = (EventHandler<StatusEventArgs>)Delegate.Remove(stored_handler, value);
				}
				while (!ReferenceEquals(Interlocked.CompareExchange(ref m_clientDisconnectedEvent, handler_combination, stored_handler), stored_handler));
			}
		}


		/// <summary>
		///   Raises the <see cref="ClientDisconnected" /> event.
		/// </summary>
		/// <returns><c>false</c> if the handler failed; otherwise, <c>true</c>.</returns>
		internal bool RaiseClientDisconnected(ThreadSession session, StatusEventArgs args)
		{
			var handler = m_clientDisconnectedEvent;
			// With no subscriber this returns true. It returns false only when a handler throws.
			if (handler == null)
				return true;

			using (session.EnterScope())
			{
				try
				{
					handler(this, args);
				}
				catch (Exception e)
				{
					LogException(e);
					return false;
				}
				return true;
			}
		}

		#endregion

		#region Utils

		/// <summary>
		/// Both values are read once and the same instances go to every active SSH listener.
		/// Listeners that are not SSH hosts are skipped.
		/// </summary>
		internal void ApplyOptionsToAll()
		{
			var algorithm_settings = this.settings.Buffer;
			var key_store = this.settings.DhGroups;

			foreach (SessionHandlerBase listener in GetActiveListeners())
			{
				var ssh_host = listener as SshServerHost;
				if (ssh_host == null)
					continue;

				ssh_host.AlgorithmSettings = algorithm_settings;
				ssh_host.KeyStore = key_store;
			}
		}


		/// <summary>
		/// Picks the settings string for a phase. HostName falls back to the machine's host name
		/// when ClientVersion is null. SystemName falls back to the assembly version of the runtime
		/// type, which may be a subclass. PlainGreeting gives ServerVersion only when
		/// AllowCompression is true and an empty string otherwise. Phases not listed give null.
		/// </summary>
		internal string GetServerName(ConnectionPhase phase)
		{
			switch (phase)
			{
				case ConnectionPhase.Prompt:
					return this.settings.CipherAlgorithm;
				case ConnectionPhase.HostName:
					return this.settings.ClientVersion ?? NetworkHelper.GetHostName();
				case ConnectionPhase.Icon:
					return this.settings.MacAlgorithm;
				case ConnectionPhase.SystemName:
					return this.settings.KeyExchangeAlgorithm ?? CoreUtilities.GetTypeAssemblyVersion(GetType()).ToString();
				case ConnectionPhase.TerminalGreeting:
					return this.settings.ServerVersion;
				case ConnectionPhase.PlainGreeting:
					return this.settings.AllowCompression ? this.settings.ServerVersion : string.Empty;
				case ConnectionPhase.Parameters:
					return this.settings.HostKeyAlgorithm;
				default:
					return null;
			}
		}


		/// <summary>
		/// Only PathResolution returns a value, taken from UseIntegrity; every other phase returns
		/// null.
		/// </summary>
		internal bool? GetOptionalFlag(ConnectionPhase phase)
		{
			if (phase == ConnectionPhase.PathResolution)
				return this.settings.UseIntegrity;

			return null;
		}


		internal IFileSystem CreateApi()
		{
			// A compact platform or AutoNegotiate set to false gives LocalFileSystem.
			// WindowsFileSystem is returned only when neither holds.
			if (CoreUtilities.IsCompactPlatform || !this.settings.AutoNegotiate)
				return new LocalFileSystem();

			return new WindowsFileSystem();
		}


		internal Encoding GetEncoding(ServerProtocol protocol)
		{
			// Sftp uses SecondaryEncoding, while Scp and Shell share PrimaryEncoding. Any other
			// protocol gets an encoding looked up by a fixed name.
			switch (protocol)
			{
				case ServerProtocol.Sftp:
					return this.settings.SecondaryEncoding;
				case ServerProtocol.Scp:
				case ServerProtocol.Shell:
					return this.settings.PrimaryEncoding;
				default:
					return TextEncodings.GetEncodingByName(StringLookup.GetString(48213));
			}
		}

		#endregion
	}
}
