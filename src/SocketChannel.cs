/*
 * Wraps a Socket with a synchronous send and an asynchronous receive that allows only one receive
 * at a time and reports through a callback taking a SocketException and a byte count. BeginReceive
 * records the callback under a lock on the socket and starts the receive. CompleteReceive clears
 * the busy state and invokes the callback, whether the result came from the completion handler or
 * from a failure while starting.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

internal class SocketChannel
{
	readonly Socket socket;
	private bool receiving;

	private Action<SocketException, int> receiveCallback;

	public EndPoint LocalEndPoint
	{
		get { return this.socket.LocalEndPoint; }
	}

	public EndPoint RemoteEndPoint
	{
		get { return this.socket.RemoteEndPoint; }
	}

	public SocketChannel(Socket p)
	{
		socket = p;
	}

	public void Send(byte[] buf, int offset, int count)
	{
		this.socket.Send(buf, offset, count, SocketFlags.None);
	}

	/// <summary>
	/// The callback is copied and cleared, and the flag reset, before the invocation, so the
	/// callback itself can start the next receive without hitting the busy check.
	/// </summary>
	private void CompleteReceive(SocketException se, int r)
	{
		var what = this.receiveCallback;
		this.receiveCallback = null;
		this.receiving = false;

		what(se, r);
	}

	private void OnAsyncReceiveCallback(IAsyncResult ar)
	{
		int received;
		SocketException se;

		try
		{
			received = this.socket.EndReceive(ar);
			se = null;
		}
		catch (ObjectDisposedException)
		{
			received = 0;
			// A receive on a disposed socket is reported as error 10058 with zero bytes instead of
			// an exception.
			se = new SocketException(10058); // WSAESHUTDOWN
		}
		catch (SocketException ex)
		{
			received = 0;
			se = ex;
		}
		catch (Exception)
		{
			received = 0;
			se = new SocketException(-1); // unknown/unspecified error
		}

		this.CompleteReceive(se, received);
	}

	public void BeginReceive(byte[] buf, int offset, int count, Action<SocketException, int> callback)
	{
		SocketException se;

		lock (this.socket)
		{
			// Only one receive may be outstanding; a second call before completion throws.
			if (this.receiving)
				throw new InvalidOperationException(StringLookup.GetString(19145));

			this.receiving = true;
			this.receiveCallback = callback;

			try
			{
				this.socket.BeginReceive(buf, offset, count, SocketFlags.None, OnAsyncReceiveCallback, null);
				se = null;
			}
			catch (ObjectDisposedException)
			{
				se = new SocketException(10058); // WSAESHUTDOWN
			}
			catch (SocketException ex)
			{
				se = ex;
			}
			catch (Exception)
			{
				se = new SocketException(-1); // unknown/unspecified error
			}
		}

		// Start failures are delivered through the same callback, outside the lock, so callers
		// handle them just like completion errors.
		if (se != null)
			this.CompleteReceive(se, 0);
	}

	public void Shutdown(SocketShutdown how)
	{
		this.socket.Shutdown(how);
	}

	public void Close()
	{
		this.socket.Close();
	}
}
