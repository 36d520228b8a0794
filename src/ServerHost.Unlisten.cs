/*
 * Removes endpoint bindings chosen by item, endpoint, address, port or all at once. Each public
 * method filters the binding collection and passes the matches to RemoveBindings. Under syncRoot,
 * RemoveBindings removes each item from its listener's handler and deletes the binding. A listener
 * whose handler has no items left is taken out of the dictionary, and it is disposed and its
 * handler closed only after the lock is released. GetActiveListeners and GetSessions give the
 * session enumeration a snapshot of handlers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using Rebex;
using Rebex.Net;
using Rebex.Security.Cryptography;






public partial class ServerHost : IDisposable
{
	/// <summary>
	/// Removes all bindings of the given item.
	/// </summary>
	/// <param name="key">The same item that was passed to <see cref="ListenOn(IPEndPoint, NamedItem)"/>.</param>
	public void Unlisten(NamedItem key)
	{
		if (key == null)
			throw new ArgumentNullException("key");

		// An empty match throws, so unlistening an item that was never bound is an error rather
		// than a no-op.
		EndpointBindingCollection matching = bindings.FilterByChannel(key);

		if (matching.Count == 0)
		{
			throw new InvalidOperationException("No pass");
		}

		RemoveBindings(matching);
	}

	/// <summary>
	/// Removes listening endpoint.
	/// </summary>
	/// <param name="locEP">Endpoint <see cref="IPEndPoint"/> that will told server to stop listen to.</param>
	public void UnlistenEndPoint(IPEndPoint locEP)
	{
		if (locEP == null)
			throw new ArgumentNullException(StringLookup.GetString(130518));

		EndpointBindingCollection matching = bindings.FilterByEndPoint(locEP);

		if (matching.Count == 0)
		{
			throw new InvalidOperationException("No endpoint is bound.");
		}

		RemoveBindings(matching);
	}

	/// <summary>
	/// Removes all bindings on the given address.
	/// </summary>
	/// <param name="address">Address to stop listening on.</param>
	public void UnlistenAddress(IPAddress address)
	{
		if (address == null)
			throw new ArgumentNullException(StringLookup.GetString(17051));

		EndpointBindingCollection matching = bindings.FilterByAddress(address);

		if (matching.Count == 0)
		{
			throw new InvalidOperationException(StringLookup.GetString(115072));
		}

		RemoveBindings(matching);
	}

	/// <summary>
	/// Removes all bindings on the given port.
	/// </summary>
	/// <param name="port">Port to stop listening on.</param>
	public void UnlistenPort(int port)
	{
		// Only ports 1 to 65535 are accepted, so 0 and negative values are rejected before
		// filtering.
		if (port <= 0 || port > 65535)
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(29679), port, StringLookup.GetString(130509));

		EndpointBindingCollection matching = bindings.FilterByPort(port);

		if (matching.Count == 0)
		{
			throw new InvalidOperationException(StringLookup.GetString(115114));
		}

		RemoveBindings(matching);
	}

	/// <summary>
	/// Removes all bindings.
	/// </summary>
	public void UnlistenAll()
	{
		// A clone is used because RemoveBindings deletes each entry from bindings while it
		// iterates toRemove. With no bindings this does nothing, where the other Unlisten methods
		// throw.
		EndpointBindingCollection all = bindings.Clone();

		if (all.Count > 0)
		{
			RemoveBindings(all);
		}
	}

	void RemoveBindings(EndpointBindingCollection toRemove)
	{
		List<ConnectionListener> closedListeners = new List<ConnectionListener>();
		List<SessionHandlerBase> closedHandlers = new List<SessionHandlerBase>();

		lock (syncRoot)
		{
			ThrowIfDisposed();

			foreach (EndpointBinding binding in toRemove)
			{
				IPEndPoint ep = binding.EndPoint as IPEndPoint;
				if (ep == null)
				{
					throw new InvalidOperationException("EndPoint must be IPEndPoint.");
				}

				ConnectionListener listener;
				if (!listeners.TryGetValue(ep, out listener))
				{
					throw new InvalidOperationException("No endpoint is bound.");
				}

				SessionHandlerBase handler = listener.Handler as SessionHandlerBase;
				if (handler == null)
				{
					throw new InvalidOperationException(StringLookup.GetString(115268));
				}

				if (!handler.RemoveHandler(binding.Channel))
				{
					throw new InvalidOperationException(StringLookup.GetString(115314));
				}

				if (!bindings.RemoveBinding(binding))
				{
					throw new InvalidOperationException(StringLookup.GetString(115296));
				}

				// For example, if two items share port 22, removing the first leaves the listener
				// open. Only when the second is removed does HasHandlers become false and the
				// listener gets torn down.
				if (!handler.HasHandlers)
				{
					listeners.Remove(ep);
					closedListeners.Add(listener);
					closedHandlers.Add(handler);
				}
			}
		}

		// Disposal and the OnClosing and OnListenerRemoved calls run outside syncRoot, so shutting
		// down a listener does not hold the server lock.
		foreach (ConnectionListener listener in closedListeners)
		{
			DisposeEndPoint(listener);
		}

		foreach (SessionHandlerBase handler in closedHandlers)
		{
			handler.OnClosing();
			OnListenerRemoved(handler);
			lock (syncRoot)
			{
				// handlers is also locked on its own, because GetActiveListeners reads it under
				// that lock without taking syncRoot.
				lock (handlers)
				{
					handlers.Remove(handler);
				}
			}
		}
	}

	void RemoveHostEndPoint(ConnectionListener listener)
	{
		if (!listener.IsListening)
			return;

		// The socket is recreated rather than the listener disposed, so the listener stays in
		// listeners and a later Start can bind it again. Listeners that are already idle are
		// skipped.
		listener.RecreateSocket();
		WriteLogFormat(LogLevel.Info, "unbound from {0}", listener.LocalEndPoint);
	}

	void DisposeEndPoint(ConnectionListener listener)
	{
		// The state is read before Dispose, so "unbound" is logged only for listeners that were
		// actually listening.
		bool wasListening = listener.IsListening;

		listener.Dispose();

		if (wasListening)
		{
			WriteLogFormat(LogLevel.Info, "unbound from {0}", listener.LocalEndPoint);
		}
	}

	internal IEnumerable<SessionHandlerBase> GetActiveListeners()
	{
		// A copy is returned so that callers can iterate without holding the handlers lock while
		// handlers are added or removed.
		List<SessionHandlerBase> active = new List<SessionHandlerBase>();

		lock (handlers)
		{
			foreach (SessionHandlerBase handler in handlers)
			{
				if (handler != null)
				{
					active.Add(handler);
				}
			}
		}

		return active;
	}

	/// <summary>
	/// The iterator is lazy, so the handler snapshot is taken when enumeration starts and again on
	/// each new enumeration. Sessions whose Protocol is 0 are skipped.
	/// </summary>
	internal IEnumerable<ThreadSession> GetSessions()
	{
		foreach (SessionHandlerBase listener in GetActiveListeners())
		{
			foreach (ThreadSession session in listener.EnumerateSessions())
			{
				if (session.Protocol != 0)
				{
					yield return session;
				}
			}
		}
	}
}
