/// <summary>
/// Adapts a Socket to task-based I/O: ReadSegmentAsync2 receives into a segment and
/// ReadSegmentAsync sends from one. Each direction uses its own reusable SocketAsyncEventArgs,
/// whose UserToken carries a TaskCompletionSource&lt;int&gt;. StartOperation launches the socket
/// call, and OnOperationCompleted turns the outcome into the task's byte count, exception or
/// cancellation. An AsyncGate checks open and writable state and runs shutdown and close. Closing
/// first shuts down sending, then disposes the socket and both args once, canceling any completion
/// sources still pending.
/// </summary>
internal class SocketConnection : IConnection, IAsyncReader, IAsyncSource, IFlushable, System.IDisposable, IClosable, HandledSocket
{
	private readonly AsyncGate<SocketConnection> gate;
	
	private bool disposed;
	
	private System.Net.Sockets.Socket socket;
	
	private System.Net.Sockets.SocketAsyncEventArgs receiveArgs;
	
	private System.Net.Sockets.SocketAsyncEventArgs sendArgs;
	
	private System.Threading.Tasks.TaskCompletionSource<int> receiveCompletion;
	
	private System.Threading.Tasks.TaskCompletionSource<int> sendCompletion;
	
	public SocketConnection(System.Net.Sockets.Socket socket)
	{
		if ((object)socket == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(26998));
		}
		
		this.gate = new AsyncGate<SocketConnection>();
		this.socket = socket;
		// Both args are built once here and reused for every operation in their direction, so the
		// Completed handler is attached only once.
		this.receiveArgs = this.CreateEventArgs();
		this.sendArgs = this.CreateEventArgs();
		this.disposed = false;
		this.receiveCompletion = null;
		this.sendCompletion = null;
	}
	
	public virtual System.Threading.Tasks.Task<int> ReadSegmentAsync2(System.ArraySegment<byte> segment)
	{
		this.gate.EnsureOpen();
		System.Threading.Tasks.TaskCompletionSource<int> completion = new System.Threading.Tasks.TaskCompletionSource<int>();
		// The latest completion source is kept in a field so CancelPending can cancel it if the
		// connection is disposed mid-receive.
		this.receiveCompletion = completion;
		this.StartOperation(completion, segment, SocketConnection.ReceiveOperation, this.receiveArgs);
		return completion.Task;
	}
	
	public virtual System.Threading.Tasks.Task<int> ReadSegmentAsync(System.ArraySegment<byte> segment)
	{
		this.gate.EnsureOpen();
		// Only the send path checks EnsureWritable on top of EnsureOpen.
		this.gate.EnsureWritable();
		System.Threading.Tasks.TaskCompletionSource<int> completion = new System.Threading.Tasks.TaskCompletionSource<int>();
		this.sendCompletion = completion;
		this.StartOperation(this.sendCompletion, segment, SocketConnection.SendOperation, this.sendArgs);
		
		return completion.Task;
	}
	
	public virtual System.Threading.Tasks.Task CloseAsync2()
	{
		this.gate.EnsureOpen();
		return this.ShutdownOutputAsync();
	}
	
	public void Dispose()
	{
		// Blocks the caller until the asynchronous close has finished.
		this.CloseAsync().Wait();
	}
	
	public System.Threading.Tasks.Task CloseAsync()
	{
		return this.DisposeCoreAsync();
	}
	
	private async System.Threading.Tasks.Task DisposeCoreAsync()
	{
		try
		{
			// Shutdown of the send side runs before disposal so the peer sees end of stream; both
			// steps go through SwallowAsync and the outer catch, so CloseAsync is not meant to
			// fault.
			await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new System.Func<System.Threading.Tasks.Task>(this.ShutdownOutputAsync)), false);
			await TaskExtensions2.ConfigureAwait(DelegateExtensions.SwallowAsync(new System.Func<System.Threading.Tasks.Task>(this.DisposeOnceAsync)), false);
		}
		catch (System.Exception)
		{
		}
	}
	
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			// The socket and both args are released in turn, then pending completions are canceled
			// so callers awaiting a read or send are not left waiting on a disposed socket.
			DelegateExtensions.InvokeSafely(new System.Action(this.DisposeSocket));
			DelegateExtensions.InvokeSafely(new System.Action(this.DisposeReceiveArgs));
			DelegateExtensions.InvokeSafely(new System.Action(this.DisposeSendArgs));
			this.CancelPending();
		}
	}
	
	protected virtual System.Threading.Tasks.Task ShutdownSocket()
	{
		try
		{
			this.socket.Shutdown(System.Net.Sockets.SocketShutdown.Send);
		}
		catch (System.Net.Sockets.SocketException ex)
		{
			// The three listed error codes let shutdown complete normally; any other
			// SocketException is rethrown to the caller of the gate's shutdown.
			switch (NetworkHelper.ErrorCode(ex))
			{
			case 10038:
			case 10053:
			case 10054:
				
				break;
			default:
				
				throw ;
			}
		}
		
		return CompletedTasks.Completed;
	}
	
	private System.Net.Sockets.SocketAsyncEventArgs CreateEventArgs()
	{
		System.Net.Sockets.SocketAsyncEventArgs socketAsyncEventArgs = new System.Net.Sockets.SocketAsyncEventArgs();
		socketAsyncEventArgs.UserToken = null;
		// The handler is static; it finds the right completion source through UserToken rather
		// than through the instance.
		socketAsyncEventArgs.Completed += new System.EventHandler<System.Net.Sockets.SocketAsyncEventArgs>(SocketConnection.OnOperationCompleted);
		
		return socketAsyncEventArgs;
	}
	
	private void StartOperation(System.Threading.Tasks.TaskCompletionSource<int> completion, System.ArraySegment<byte> segment, System.Func<System.Net.Sockets.Socket, System.Net.Sockets.SocketAsyncEventArgs, bool> operation, System.Net.Sockets.SocketAsyncEventArgs args)
	{
		// The segment's array, offset and count become the buffer the socket reads into or writes
		// from.
		args.SetBuffer(segment.Array, segment.Offset, segment.Count);
		args.UserToken = completion;
		// ReceiveAsync and SendAsync return false when they finished synchronously, in which case
		// Completed is not raised.
		if (operation(this.socket, args))
		{
		}
		else
		{
			// Completes the task inline for the synchronous case, passing the args as both sender
			// and arguments.
			SocketConnection.OnOperationCompleted(args, args);
		}
	}
	
	private static void OnOperationCompleted(object sender, System.Net.Sockets.SocketAsyncEventArgs args)
	{
		System.Threading.Tasks.TaskCompletionSource<int> taskCompletionSource = null;
		System.Exception ex = null;
		System.Nullable<int> transferred = default (System.Nullable<int>);
		bool canceled = false;
		try
		{
			taskCompletionSource = (System.Threading.Tasks.TaskCompletionSource<int>)args.UserToken;
			// A non-success SocketError becomes a SocketException carrying that code; on success
			// the byte count is kept, where 0 from a receive is passed through unchanged.
			if (args.SocketError != System.Net.Sockets.SocketError.Success)
				{
					ex = new System.Net.Sockets.SocketException((int)args.SocketError);
				}
			else
				{
					transferred = new System.Nullable<int>(args.BytesTransferred);
				}
		}
		catch (System.ObjectDisposedException)
		{
			// An ObjectDisposedException while reading the args is reported as cancellation rather
			// than an error.
			canceled = true;
		}
		catch (System.Exception error)
		{
			ex = error;
		}
		finally
		{
			try
			{
				// Clears the token so the reused args stop referring to a finished completion
				// source.
				args.UserToken = null;
				if (canceled)
				{
					taskCompletionSource.TrySetCanceled();
				}
				else
				if (ex != null)
				{
					taskCompletionSource.TrySetException(ex);
				}
				else
				{
					// Reached only when neither cancellation nor an error was recorded, so
					// transferred was set on the success path.
					taskCompletionSource.TrySetResult(transferred.Value);
				}
			}
			catch (System.ObjectDisposedException error)
			{
				taskCompletionSource.TrySetException(error);
			}
			catch (System.Exception error)
			{
				taskCompletionSource.TrySetException(error);
			}
		}
	}
	
	private void DisposeOnce()
	{
		// Later calls skip disposal and only cancel any completion sources still pending.
		if (this.disposed)
		{
			this.CancelPending();
			return;
		}
		
		this.Dispose(true);
		// The flag is set after Dispose(true) returns, so it stays false if that call throws.
		this.disposed = true;
	}
	
	private System.Threading.Tasks.Task ShutdownOutputAsync()
	{
		return this.gate.RunShutdown(new System.Func<System.Threading.Tasks.Task>(this.ShutdownSocket));
	}
	
	private void CancelPending()
	{
		// TrySetCanceled has no effect on a task that already completed, so this is harmless after
		// normal completions.
		System.Threading.Tasks.TaskCompletionSource<int> taskCompletionSource = this.receiveCompletion;
		if (taskCompletionSource != null)
		{
			taskCompletionSource.TrySetCanceled();
		}
		
		taskCompletionSource = this.sendCompletion;
		if (taskCompletionSource != null)
		{
			taskCompletionSource.TrySetCanceled();
		}
	}
	
	public override string ToString()
	{
		this.gate.EnsureOpen();
		return StringUtilities.Format(StringLookup.GetString(26991), new object[]
			{
				this.gate
			});
	}
	
	private static bool StartReceive(System.Net.Sockets.Socket socket, System.Net.Sockets.SocketAsyncEventArgs args)
	{
		return socket.ReceiveAsync(args);
	}
	
	private static bool StartSend(System.Net.Sockets.Socket socket, System.Net.Sockets.SocketAsyncEventArgs args)
	{
		return socket.SendAsync(args);
	}

    Option<ISocket> HandledSocket.SocketObject
    {
        get
        {
            return Option<ISocket>.Empty;
        }
    }

    Option<System.Net.Sockets.Socket> HandledSocket.NativeSocket
    {
        get
        {
            // Exposes the underlying Socket; the ISocket view above is always empty for this type.
            return (Option<System.Net.Sockets.Socket>)this.socket;
        }
    }

    private void DisposeSocket()
    {
        this.socket.Dispose();
        this.socket = null;
    }

    private void DisposeReceiveArgs()
    {
        this.receiveArgs.Dispose();
        this.receiveArgs = null;
    }

    private void DisposeSendArgs()
    {
        this.sendArgs.Dispose();
        this.sendArgs = null;
    }

    private System.Threading.Tasks.Task DisposeOnceAsync()
    {
        return this.gate.RunClose(new System.Func<System.Threading.Tasks.Task>(this.DisposeOnceCore));
    }

    private System.Threading.Tasks.Task DisposeOnceCore()
    {
        this.DisposeOnce();
        return CompletedTasks.Completed;
    }
	
	/// <summary>
	/// Cached once as static delegates so each StartOperation call reuses them instead of creating
	/// new ones.
	/// </summary>
	private static readonly System.Func<System.Net.Sockets.Socket, System.Net.Sockets.SocketAsyncEventArgs, bool> ReceiveOperation = new System.Func<System.Net.Sockets.Socket, System.Net.Sockets.SocketAsyncEventArgs, bool>(SocketConnection.StartReceive)
	;
	
	private static readonly System.Func<System.Net.Sockets.Socket, System.Net.Sockets.SocketAsyncEventArgs, bool> SendOperation = new System.Func<System.Net.Sockets.Socket, System.Net.Sockets.SocketAsyncEventArgs, bool>(SocketConnection.StartSend)
	;
}
