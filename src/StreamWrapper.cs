/// <summary>
/// Wraps an ISocket with blocking calls run on a task; ReadSegmentAsync2 receives into the segment
/// and ReadSegmentAsync sends from it.
/// </summary>
internal sealed class StreamWrapper : IConnection, IAsyncReader, IAsyncSource, IFlushable, System.IDisposable, IClosable, HandledSocket
{
	public StreamWrapper(ISocket socket)
	{
		if (socket == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(26998));
		}
		
		this.socket = socket;
		// -1 removes the timeout, so a blocking call waits until data arrives or the socket is
		// closed.
		this.socket.Timeout = -1;
		this.gate = new AsyncGate<StreamWrapper>();
		// Memoizing makes every CloseAsync call return the same task, so shutdown and close run at
		// most once.
		this.closeOnce = DelegateExtensions.MemoizeOnce<System.Threading.Tasks.Task>(new System.Func<System.Threading.Tasks.Task>(this.CloseCoreAsync));
	}
	
	public void Dispose()
	{
		this.CloseAsync().Wait();
	}
	
	public System.Threading.Tasks.Task CloseAsync()
	{
		return this.closeOnce();
	}
	
	public System.Threading.Tasks.Task<int> ReadSegmentAsync2(System.ArraySegment<byte> segment)
	{
		this.gate.EnsureOpen();
		this.gate.BeginRead();
		return CompletedTasks.Run<int>(delegate
			{
				int result;
				try
				{
					result = this.socket.Receive(segment.Array, segment.Offset, segment.Count, System.Net.Sockets.SocketFlags.None);
				}
				catch (System.Net.Sockets.SocketException ex)
				{
					int errorCode = NetworkHelper.ErrorCode(ex);
					// An interrupted, aborted or would-block receive is reported as 0 bytes
					// instead of an error, as is a receive on an already disposed socket.
					if (errorCode != 10004 && errorCode != 995 && errorCode != 10035)
					{
						throw ;
					}
					result = 0;
				}
				catch (System.ObjectDisposedException)
				{
					result = 0;
				}
				finally
				{
					// EndRead runs on every path so the gate never stays marked busy after a
					// failed receive.
					this.gate.EndRead();
				}
				return result;
			});
	}
	
	public System.Threading.Tasks.Task<int> ReadSegmentAsync(System.ArraySegment<byte> segment)
	{
		this.gate.EnsureOpen();
		this.gate.EnsureWritable();
		this.gate.BeginWrite();
		return CompletedTasks.Run<int>(delegate
			{
				int result;
				try
				{
					result = this.socket.Send(segment.Array, segment.Offset, segment.Count, System.Net.Sockets.SocketFlags.None);
				}
				finally
				{
					this.gate.EndWrite();
				}
				return result;
			});
	}
	
	public System.Threading.Tasks.Task CloseAsync2()
	{
		this.gate.EnsureOpen();
		return this.ShutdownOutputAsync();
	}
	
	public override string ToString()
	{
		this.gate.EnsureOpen();
		return StringUtilities.Format(StringLookup.GetString(26991), new object[]
			{
				this.gate
			});
	}
	
	private async System.Threading.Tasks.Task CloseCoreAsync()
	{
		try
		{
			// Shutdown comes before close so the peer receives an end of stream; the close runs
			// even when the shutdown fails, and any failure is swallowed so CloseAsync never faults.
			try
			{
				await TaskExtensions2.ConfigureAwait(this.ShutdownOutputAsync(), false);
			}
			finally
			{
				await TaskExtensions2.ConfigureAwait(this.gate.RunClose(new System.Func<System.Threading.Tasks.Task>(this.CloseSocketAsync)), false);
			}
		}
		catch (System.Exception)
		{
		}
	}
	
	private System.Threading.Tasks.Task ShutdownOutputAsync()
	{
		return this.gate.RunShutdown(new System.Func<System.Threading.Tasks.Task>(this.ShutdownSocketCore));
	}

    public Option<ISocket> SocketObject
    {
        get
        {
            return OptionBase.Some<ISocket>(this.socket);
        }
    }

    public Option<System.Net.Sockets.Socket> NativeSocket
    {
        get
        {
            return Option<System.Net.Sockets.Socket>.Empty;
        }
    }

    private System.Threading.Tasks.Task CloseSocketAsync()
    {
        // The exchange hands the socket to exactly one caller, even under concurrent closes, and
        // leaves null behind.
        ISocket a = System.Threading.Interlocked.Exchange<ISocket>(ref this.socket, null);
        if (a != null)
        {
            // IDisposable is preferred; Close is the fallback for sockets that do not implement
            // it.
            System.IDisposable disposable = a as System.IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            else
            {
                a.Close();
            }
        }
        return CompletedTasks.Completed;
    }

    private System.Threading.Tasks.Task ShutdownSocketCore()
    {
        this.socket.Shutdown(System.Net.Sockets.SocketShutdown.Send);
        return CompletedTasks.Completed;
    }
	
	private const int ErrorInterrupted = 10004;
	
	private const int ErrorOperationAborted = 995;
	
	private const int ErrorWouldBlock = 10035;
	
	private readonly System.Func<System.Threading.Tasks.Task> closeOnce;
	
	private readonly AsyncGate<StreamWrapper> gate;
	
	private ISocket socket;
}
