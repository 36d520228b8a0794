static partial class SendPump {
	/// <summary>
	/// Throws when stream is null. The returned delegate sends through the captured stream on each
	/// call.
	/// </summary>
	public static System.Func<HandshakeContext, SendPump.SendContext, System.Threading.Tasks.Task<ResultBox<SendPump.SendContext, HandshakeContext>>> CreateSendHandler ( IAsyncStream stream ) {
		SendPump.SendClosure closure = new SendPump.SendClosure () ;
		closure.source = stream ;
		if ( closure.source == null ) {
			throw new System.ArgumentNullException ( StringLookup.GetString ( 59655 ) ) ;
		}
		return new System.Func<HandshakeContext, SendPump.SendContext, System.Threading.Tasks.Task<ResultBox<SendPump.SendContext, HandshakeContext>>> ( closure.HandleAsync ) ;
	}
	/// <summary>
	/// The one-byte ChangeCipherSpec goes out only when a previous call has already sent data and
	/// none was sent before. Setting Completed prevents a repeat. The send is not awaited; a fault
	/// surfaces through ObserveFault's continuation.
	/// </summary>
	private static void SendChangeCipherSpec ( IAsyncStream stream , SendPump.SendContext context ) {
		bool canSend = context.CanSend ( ) ;
		if ( canSend ) {
			PayloadEnvelope envelope = new PayloadEnvelope ( ( System.ArraySegment<byte> ) SingleByteHolder.Instance.Buffer , AlertLevel.ChangeCipherSpec ) ;
			System.Threading.Tasks.Task sending = stream.SendAsync ( envelope , Option<CipherState>.Empty , Option<CipherState>.Empty ) ;
			TaskExtensions2.ContinueWithAction ( sending , new System.Action<System.Threading.Tasks.Task> ( SendPump.ObserveFault ) ) ;
			context.Completed = true ;
		}
	}
	/// <summary>
	/// Option equality decides, so Sessions equal to the queued state cause no switch.
	/// </summary>
	private static bool HasChanged ( Option<CipherState> previous , Option<CipherState> current ) {
		return ! previous.IsEqualTo ( current ) ;
	}
	private static bool IsLast ( int count , int index ) {
		return index == count - 1 ;
	}
	/// <summary>
	/// Rethrows the exception of the unawaited send from its continuation.
	/// </summary>
	private static void ObserveFault ( System.Threading.Tasks.Task task ) {
		if ( task.IsFaulted ) {
			ExceptionHelpers.Rethrow ( task.Exception ) ;
		}
	}
	/// <summary>
	/// State carried between HandleAsync calls: the last cipher state switched to, whether any
	/// message has been sent, and whether ChangeCipherSpec went out.
	/// </summary>
	public class SendContext {
		private Option<CipherState> queued;
		private bool hasData;
		private bool completed;
		public SendContext ( ) {
			this.HasData = false ;
			this.Queued = Option<CipherState>.Empty ;
			this.Completed = false ;
		}
		public Option<CipherState> Queued {
			get {
				return this.queued ;
			}
			set {
				this.queued = value ;
			}
		}
		public bool HasData {
			get {
				return this.hasData ;
			}
			set {
				this.hasData = value ;
			}
		}
		public bool Completed {
			get {
				return this.completed ;
			}
			set {
				this.completed = value ;
			}
		}
		public bool CanSend ( ) {
			return ! this.Completed && this.HasData ;
		}
	}
	private sealed partial class SendClosure {
		public IAsyncStream source;
		/// <summary>
		/// Sends the context's messages in order, each under its own cipher state, after the
		/// one-time ChangeCipherSpec. When the context brings a new cipher state, the last message
		/// switches the stream to it, or, with no messages, the transports are replaced directly.
		/// </summary>
		public async System.Threading.Tasks.Task<ResultBox<SendPump.SendContext, HandshakeContext>> HandleAsync ( HandshakeContext context , SendPump.SendContext state ) {
			Segment<DisposableGuard> entries = context.Connections ;
			int count = entries.Count ;
			// Compared before any sending, against the state queued by an earlier call; an empty
			// Queued and a set Sessions give true.
			bool changed = SendPump.HasChanged ( state.Queued , context.Sessions ) ;
			if ( count > 0 ) {
				SendPump.SendChangeCipherSpec ( this.source , state ) ;
			}
			for ( int index = 0 ; index < count ; index ++ ) {
				DisposableGuard entry = entries [ index ] ;
				try {
					HandshakeMessage2 message = entry.Source ;
					PayloadEnvelope envelope = new PayloadEnvelope ( message.Body , AlertLevel.Handshake , OptionBase.Some<object> ( message ) ) ;
					// Only the last message carries the new cipher state, so earlier ones go out
					// under the current one. With three messages and a change, Sessions is passed
					// only at index 2.
					Option<CipherState> next = changed && SendPump.IsLast ( count , index ) ? context.Sessions : Option<CipherState>.Empty ;
					await TaskExtensions2.ConfigureAwait2 ( this.source.SendAsync ( envelope , entry.Pipeline , next ) , false ) ;
					state.HasData = true ;
				} finally {
					// Each entry is disposed whether or not its send succeeds.
					entry.Dispose () ;
				}
			}
			if ( changed ) {
				// Queued is updated after either path, so the same Sessions will not count as a
				// change on the next call.
				if ( count == 0 ) {
					await TaskExtensions2.ConfigureAwait ( this.source.ReplaceTransportsAsync ( context.Sessions ) , false ) ;
				}
				state.Queued = context.Sessions ;
			}
			return ResultFactory.CreateValue<HandshakeContext, SendPump.SendContext> ( state , context ) ;
		}
	}
}
