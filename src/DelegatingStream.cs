/// <summary>
/// Presents a set of caller-supplied delegates as a stream. Every member of StreamBase that it
/// overrides forwards straight to the matching handler in a StreamCallbacks object given to the
/// constructor, and the stream keeps no data, position or state of its own. Argument checks,
/// capability flags and positioning therefore behave exactly as the handlers do. Only the dispose
/// handler may be left unset; every other member calls its handler without a null check.
/// </summary>
internal class DelegatingStream : StreamBase
{
	/// <summary>
	/// Mutable holder for one delegate per stream member. The stream keeps a reference to this
	/// object, so a handler replaced after construction is used from the next call on.
	/// </summary>
	public class StreamCallbacks
	{
		private System.Action flushHandler;

		private System.Func<long, System.IO.SeekOrigin, long> seekHandler;

		private System.Action<long> setLengthHandler;

		private System.Func<byte[], int, int, int> readHandler;

		private System.Action<byte[], int, int> writeHandler;

		private System.Func<bool> canReadHandler;

		private System.Func<bool> canWriteHandler;

		private System.Func<bool> canSeekHandler;

		private System.Func<long> lengthHandler;

		private System.Func<long> positionHandler;

		private System.Action disposeHandler;

		private System.Action<long> positionSetHandler;

		public System.Action FlushHandler
		{
			get
			{
				return flushHandler;
			}
			set
			{
				flushHandler = value;
			}
		}

		public System.Func<long, System.IO.SeekOrigin, long> SeekHandler
		{
			get
			{
				return seekHandler;
			}
			set
			{
				seekHandler = value;
			}
		}

		public System.Action<long> SetLengthHandler
		{
			get
			{
				return setLengthHandler;
			}
			set
			{
				setLengthHandler = value;
			}
		}

		public System.Func<byte[], int, int, int> ReadHandler
		{
			get
			{
				return readHandler;
			}
			set
			{
				readHandler = value;
			}
		}

		public System.Action<byte[], int, int> WriteHandler
		{
			get
			{
				return writeHandler;
			}
			set
			{
				writeHandler = value;
			}
		}

		public System.Func<bool> CanReadHandler
		{
			get
			{
				return canReadHandler;
			}
			set
			{
				canReadHandler = value;
			}
		}

		public System.Func<bool> CanWriteHandler
		{
			get
			{
				return canWriteHandler;
			}
			set
			{
				canWriteHandler = value;
			}
		}

		public System.Func<bool> CanSeekHandler
		{
			get
			{
				return canSeekHandler;
			}
			set
			{
				canSeekHandler = value;
			}
		}

		public System.Func<long> LengthHandler
		{
			get
			{
				return lengthHandler;
			}
			set
			{
				lengthHandler = value;
			}
		}

		public System.Func<long> PositionHandler
		{
			get
			{
				return positionHandler;
			}
			set
			{
				positionHandler = value;
			}
		}

		public System.Action DisposeHandler
		{
			get
			{
				return disposeHandler;
			}
			set
			{
				disposeHandler = value;
			}
		}

		public System.Action<long> PositionSetHandler
		{
			get
			{
				return positionSetHandler;
			}
			set
			{
				positionSetHandler = value;
			}
		}
	}

	private readonly DelegatingStream.StreamCallbacks callbacks;

	public DelegatingStream(DelegatingStream.StreamCallbacks source)
	{
		// The field is assigned before the null check, but the throw leaves no constructed object,
		// so callbacks is never null in a live instance.
		this.callbacks = source;
		if (source == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(36881));
		}
	}

	public override bool CanRead
	{
		get
		{
			return callbacks.CanReadHandler();
		}
	}

	public override bool CanSeek
	{
		get
		{
			return callbacks.CanSeekHandler();
		}
	}

	public override bool CanWrite
	{
		get
		{
			return callbacks.CanWriteHandler();
		}
	}

	public override long Length
	{
		get
		{
			return callbacks.LengthHandler();
		}
	}

	public override long Position
	{
		get
		{
			return callbacks.PositionHandler();
		}
		// Setting Position calls PositionSetHandler alone; SeekHandler is not involved.
		set
		{
			callbacks.PositionSetHandler(value);
		}
	}

	public override void Flush()
	{
		callbacks.FlushHandler();
	}

	public override long Seek(long offset, System.IO.SeekOrigin origin)
	{
		return callbacks.SeekHandler(offset, origin);
	}

	public override void SetLength(long value)
	{
		callbacks.SetLengthHandler(value);
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		// Buffer and range are passed through unchecked, and the handler's return value is the
		// count reported to the caller.
		return callbacks.ReadHandler(buffer, offset, count);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		callbacks.WriteHandler(buffer, offset, count);
	}

	/// <summary>
	/// DisposeHandler is the one optional handler: when it is null there is nothing to release and
	/// the call does nothing.
	/// </summary>
	protected override void ReleaseResources()
	{
		if (callbacks.DisposeHandler == null)
		{
			return;
		}
		callbacks.DisposeHandler();
	}
}
