/*
 * Publishes sockets accepted by a ConnectionListener to a single IObserver<Socket>, with its
 * lifecycle held in a locked Idle/Running/Disposed state. Close, stop and local-endpoint requests
 * each go through the LockedValue, which hands the current state and a setter to a handler. Asking
 * for the local endpoint while Idle starts listening and moves the state to Running. The listener
 * reports back through the ISocketEventSink methods: log entries become OnError on the observer,
 * and each assigned socket goes to OnNext, or is shut down and closed when no observer is
 * attached. Closing disposes the listener, then completes and detaches the observer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex;

internal class SocketObservable : ISocketEventSink, IObservable<Socket>, IDisposable
{
	private enum ConnectionState
	{
		Idle,
		Running,
		Disposed
	}

	readonly ConnectionListener listener;

	private IObserver<Socket> observer;

	private readonly LockedValue<ConnectionState> state = new LockedValue<ConnectionState>(ConnectionState.Idle);

	public SocketObservable(EndPoint endpoint)
	{
		this.listener = new ConnectionListener(endpoint, null, this);
	}

	public void Dispose()
	{
		this.CloseAsync().Wait();
	}

	public Task CloseAsync()
	{
		return state.UpdateAsync(OnClose);
	}

	public Task<EndPoint> GetLocalEndPointAsync()
	{
		return state.UpdateAsync2<EndPoint>(OnGetLocalEndPoint);
	}

	public Task StopAsync()
	{
		return state.UpdateAsync(OnStop);
	}

	IDisposable IObservable<Socket>.Subscribe(IObserver<Socket> observer)
	{
		return AddObserver(observer);
	}

	public IDisposable AddObserver(IObserver<Socket> observer)
	{
		// The observer is stored only if none is set, so a second subscription throws. Disposing
		// the returned object clears the field, after which a new observer can subscribe.
		var oldObserver = Interlocked.CompareExchange(ref this.observer, observer, null);

		if (oldObserver != null)
			throw new InvalidOperationException(StringLookup.GetString(19171));

		return new ActionDisposable(RemoveObserver);
	}

	private ObjectDisposedException CreateDisposedException()
	{
		return new ObjectDisposedException(StringLookup.GetString(19075));
	}

	void ISocketEventSink.OnLog(LogLevel level, string text, Exception e)
	{
		// CompareExchange with null for both value and comparand is used as an atomic read of the
		// current observer, without changing it.
		var myObserver = Interlocked.CompareExchange(ref this.observer, null, null);
		if (myObserver != null)
			myObserver.OnError(e);
	}

	void ISocketEventSink.OnSocketAssigned(Socket socket)
	{
		var myObserver = Interlocked.CompareExchange(ref this.observer, null, null);
		if (myObserver == null)
		{
			// With nobody to hand the socket to, it is shut down and closed, and any errors from
			// doing so are swallowed.
			try
			{
				socket.Shutdown(SocketShutdown.Both);
				socket.Close();
			}
			catch
			{
				// ignored
			}
			return;
		}

		myObserver.OnNext(socket);
	}

	private Task OnClose(ConnectionState q, LockedValue<ConnectionState>.ValueSetter setState)
	{
		// A running listener first has its socket recreated. The listener is disposed unless the
		// state is already Disposed, so a second close does not dispose it again; the observer is
		// then detached and completed.
		if (q == ConnectionState.Running && listener.IsListening)
			listener.RecreateSocket();

		if (q != ConnectionState.Disposed)
			listener.Dispose();

		setState(ConnectionState.Disposed);

		var obs = Interlocked.Exchange(ref observer, null);
		if (obs != null)
			obs.OnCompleted();

		return CompletedTasks.Completed;
	}

	private Task<EndPoint> OnGetLocalEndPoint(ConnectionState q, LockedValue<ConnectionState>.ValueSetter setState)
	{
		switch (q)
		{
			case ConnectionState.Disposed:
				throw CreateDisposedException();

			case ConnectionState.Running:
				return CompletedTasks.FromResult<EndPoint>(listener.LocalEndPoint);

			// From Idle, listening starts before the state moves to Running, and the endpoint is
			// read after StartListening returns.
			case ConnectionState.Idle:
				listener.StartListening();
				setState(ConnectionState.Running);
				break;

			default:
				throw new NotSupportedException();
		}

		return CompletedTasks.FromResult<EndPoint>(listener.LocalEndPoint);
	}

	private Task OnStop(ConnectionState q, LockedValue<ConnectionState>.ValueSetter setState)
	{
		switch (q)
		{
			case ConnectionState.Running:
				// Stopping recreates the listener's socket and returns to Idle, so a later
				// endpoint request starts listening again.
				listener.RecreateSocket();
				setState(ConnectionState.Idle);
				break;

			case ConnectionState.Idle:
			case ConnectionState.Disposed:
				// A stop while Idle or Disposed does nothing, unlike the endpoint request, which
				// throws once disposed.
				return CompletedTasks.Completed;

			default:
				throw new NotSupportedException();
		}

		return CompletedTasks.Completed;
	}

	private void RemoveObserver()
	{
		// Clears whatever observer is set at that moment, which lets a new subscription succeed.
		this.observer = null;
	}
}
