using System;
using System.Net;
using System.Net.Sockets;

using Rebex.Net;

public partial class ServerHost
{
	/// <summary>
	/// Adds listening endpoint constructed using <see cref="IPAddress.Any"/> and the port given by the item.
	/// </summary>
	/// <param name="key">Item to bind to the endpoint.</param>
	public void Listen(NamedItem key)
	{
		if (key == null)
			throw new ArgumentNullException("key");

		// The port comes from the item itself, bound on every local address.
		ListenOn(new IPEndPoint(IPAddress.Any, key.ComputeId()), key);
	}

	/// <summary>
	/// Adds listening endpoint constructed using <see cref="IPAddress.Any"/>.
	/// </summary>
	/// <param name="port">Port that will to bind to.</param>
	/// <param name="key">Item to bind to the endpoint.</param>
	public void ListenOnPort(int port, NamedItem key)
	{
		if (key == null)
			throw new ArgumentNullException("key");

		ListenOn(new IPEndPoint(IPAddress.Any, port), key);
	}

	/// <summary>
	/// Adds listening endpoint.
	/// </summary>
	/// <param name="localEndpoint">Endpoint <see cref="IPEndPoint"/> that will server listen to.</param>
	/// <param name="key">Item to bind to the endpoint.</param>
	public void ListenOn(IPEndPoint localEndpoint, NamedItem key)
	{
		ConnectionListener endPoint;
		SessionHandlerBase handler;
		bool existing;

		if (key == null)
			throw new ArgumentNullException("key");

		IPEndPoint ep = localEndpoint as IPEndPoint;

		if (ep == null)
			throw new NotSupportedException("EndPoint must be IPEndPoint.");

		lock (syncRoot)
		{
			ThrowIfDisposed();

			// One listener per endpoint; a second item on the same endpoint shares the existing
			// listener and handler.
			if (!listeners.TryGetValue(ep, out endPoint))
			{
				existing = false;
				handler = key.CreateSession(this);
				handler.AddHandler(key);
				handlers.Add(handler);
				OnListenerAdded(handler);

				endPoint = new ConnectionListener(ep, null, handler);
				// Socket options are copied from settings only when the listener is created; later
				// changes do not affect existing listeners.
				endPoint.Backlog = Options.ListenPort;
				endPoint.ReceiveBufferSize = Options.MaxRequestBodySize;
				endPoint.SendBufferSize = Options.MaxResponseBodySize;
				listeners.Add(ep, endPoint);
			}
			else
			{
				existing = true;
				handler = (SessionHandlerBase)endPoint.Handler;
				handler.AddHandler(key);
			}

			endpoints.Add(key);
			bindings.AddBinding(ep, key);

			// A new listener is started straight away if the server is already running; an
			// existing one is already in its right state.
			if (!existing && isStarted)
			{
				StartEndPoint(endPoint);
			}
		}
	}

}
