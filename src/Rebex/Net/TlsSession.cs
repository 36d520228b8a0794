using System;
using System.Collections;

namespace Rebex.Net
{
	/// <summary>
	/// TLS session cache entry.
	/// </summary>
	internal class TlsSession
	{
		#region Globals
		// session cache
		private static Hashtable _cache = new Hashtable();
		internal static object CacheLock {
			get {
				return _cache.SyncRoot;
			}
		}
		internal static bool ContainsSession(string key) {
			lock (CacheLock) {
				return _cache.ContainsKey(key);
			}
		}
		internal static void StoreSession(string key, TlsSession value) {
			lock (CacheLock) {
				TlsSession tlsSession = _cache[key] as TlsSession;
				// A placeholder has a null SessionId, so it can be replaced; an entry holding a
				// real session cannot be overwritten.
				if (tlsSession != null && tlsSession.SessionId != null) {
					throw new ArgumentException(StringLookup.GetString(6851));
				}
				_cache[key] = value;
			}
		}
		internal static void AddPlaceholder(string key) {
			lock (CacheLock) {
				// Hashtable.Add throws if the key already exists, so a placeholder can only be
				// added once per key.
				_cache.Add(key, new TlsSession(null, null, null, null, null));
			}
		}
		internal static TlsSession GetSession(string key) {
			// Reads without taking CacheLock; Touch also changes the use count and last-use time
			// without the lock.
			TlsSession session = _cache[key] as TlsSession;
			if (session != null) {
				session.Touch();
			}
			return session;
		}
		internal static string ToBase64Id(byte[] bytes) {
			if (bytes == null || bytes.Length == 0) {
				return null;
			}
			string name = Convert.ToBase64String(bytes, 0, bytes.Length);
			// Trailing padding is removed, e.g. 16 bytes give 24 characters, of which the last two
			// are "=" and get dropped.
			return name.TrimEnd(new char[] {'='});
		}
		private static int _lastRemoved = Environment.TickCount;
		internal static void RemoveExpired() {
			lock (CacheLock) {
				int now = Environment.TickCount;
				// try not to do the cleanup so frequently; but do not
				// allow the cache to grow rampantly
				int lastCleanup = unchecked(now - _lastRemoved);
				// Both checks must pass before a sweep runs: at least a minute since the last
				// sweep and at least 100 entries, so small caches are never pruned.
				if (lastCleanup < 60000) {
					return;
				}
				if (_cache.Count < 100) {
					return;
				}
				// The timer is only reset when a sweep actually runs, so a cache under 100 entries
				// is checked again on the next call.
				_lastRemoved = now;
				ArrayList keys = new ArrayList();
				foreach (TlsSession session in _cache.Values) {
					// TickCount wraps about every 49.7 days; unchecked subtraction still gives the
					// right elapsed time for gaps under about 24.8 days, e.g. now = -2147483000
					// and LastUsed = 2147483000 give 1296 ms.
					int fromLastUse = unchecked(now - session.LastUsed);
					if (session.UseCount == 0) {
						if (fromLastUse > 300000) { //5 minutes
							// obsolete independent session with no reuse
							keys.Add(session.SessionId);
						}
					} else if (fromLastUse > 1800000) { //30 minutes
						//old session not used for more than 30 minutes
						keys.Add(session.SessionId);
					} else {
						// a client's reference to this session will expire at unknown time
						// a client will not expect a session to exist for more than 24 hours
						int fromFirstUse = unchecked(now - session.FirstUsed);
						if (fromFirstUse > 1000*60*60*24) { //24 hours
							keys.Add(session.SessionId);
						} else if (session.PskTicket.Match(ticket => ticket.IsExpired, () => false)) {
							// if the session ticket has expired, remove the entry
							keys.Add(session.SessionId);
						}
					}
				}
				// Entries are removed by SessionId, so this relies on each entry being stored
				// under its own SessionId as the key; a placeholder has a null SessionId and is
				// never removed here.
				string[] toBeRemoved = (string[])keys.ToArray(typeof(string));
				for (int i = 0; i < toBeRemoved.Length; i++) {
					if (toBeRemoved[i] != null)
						_cache.Remove(toBeRemoved[i]);
				}
			}
		}
		#endregion

		#region properties
		// session identifier
		private string _id;
		internal string SessionId {
			get {
				return _id;
			}
		}
		// last time this session was used
		private int _lastUsed;
		internal int LastUsed {
			get {
				return _lastUsed;
			}
		}
		// first time this session was used
		private int _firstUsed;
		internal int FirstUsed {
			get {
				return _firstUsed;
			}
		}
		internal void Touch() {
			int i = _useCount;
			int max = Int32.MaxValue;
			// Stops at Int32.MaxValue so the count never wraps to a negative value, which would
			// look like an unused session.
			if (i < max) {
				_useCount++;
			}
			_lastUsed = Environment.TickCount;
		}

		// session_id and master_secret used to create a TLS/SSL session
		private byte[] _ID;
		internal byte[] IdBytes {
			get {
				return _ID;
			}
		}
		private byte[] _masterSecret;
		internal byte[] MasterSecret {
			get {
				return _masterSecret;
			}
		}
		// the client certificate
		private CertificateMessage2 _clientCertificate;
		internal CertificateMessage2 ClientCertificate {
			get {
				return _clientCertificate;
			}
		}
		// the server certificate
		private CertificateMessage2 _serverCertificate;
		internal CertificateMessage2 ServerCertificate {
			get {
				return _serverCertificate;
			}
		}
		// the session has been used that many times since it was inserted to the cache
		private int _useCount;
		internal int UseCount {
			get {
				return _useCount;
			}
		}
		// session ticket in the case the session ID is empty
		private readonly Option<SessionTicket> _pskSessionTicket;
		internal Option<SessionTicket> PskTicket {
			get {
				return _pskSessionTicket;
			}
		}
		internal bool HasTicket {
			get {
				return PskTicket.IsSome;
			}
		}
		#endregion
		#region constructors
		// To store a connection with an SessionID
		internal TlsSession(string id, byte[] sessionID, byte[] masterSecret, CertificateMessage2 serverCertificate, CertificateMessage2 clientCertificate) {
			_id = id;
			_lastUsed = _firstUsed = Environment.TickCount;
			_ID = sessionID;
			_masterSecret = masterSecret;
			_serverCertificate = serverCertificate;
			_clientCertificate = clientCertificate;
			_useCount = 0;
			_pskSessionTicket = Option<SessionTicket>.Empty;
		}
		// store a connection with an SessionTicket
		internal TlsSession(SessionTicket pskSessionTicket)
			: this(pskSessionTicket.Identifier, null, null, null, null) {
			// The chained constructor has already read Identifier, so a null ticket fails there
			// before this check runs.
			if (pskSessionTicket == null) throw new ArgumentNullException(StringLookup.GetString(6800));
			_pskSessionTicket = (Option<SessionTicket>)pskSessionTicket;
		}
		#endregion
	}
}
