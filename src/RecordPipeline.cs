/// <summary>
/// Reads handshake messages out of buffered record bytes and packages them for a pipeline step.
/// CreateRecordPipeline captures a buffer source and a log sink. The returned delegate calls
/// CollectRecords, which starts from an earlier parse's leftover bytes joined with the parameters'
/// SecondBytes and repeatedly parses, logging and collecting each complete message. The loop stops
/// when a parse yields no message, the bytes run out, or a ServerHello needing supported versions
/// appears. With nothing collected, a CountedMessage is added instead. Afterwards the parameters
/// are completed if bytes remain.
/// </summary>
static class RecordPipeline {
	private static System.Func<Tls13Error, bool> acceptError;
	private static System.Func<HandshakeParameters, bool> isInitialHandshake;
	private static System.Func<bool> noMessage;
	private static System.Func<int> defaultDistance;
	/// <summary>
	/// Throws when source or logger is null. The logger ends up in the field named options.
	/// </summary>
	public static System.Func<HandshakeParameters, ParseResult<HandshakeMessage2>, IExecutionContext, System.Threading.Tasks.Task<ResultBox<ParseResult<HandshakeMessage2>, Tls13Result<HandshakeMessage2>>>> CreateRecordPipeline ( IBufferFactory source , ILogSink logger ) {
		RecordPipeline.PipelineClosure closure = new RecordPipeline.PipelineClosure () ;
		closure.source = source ;
		if ( closure.source == null ) {
			throw new System.ArgumentNullException ( StringLookup.GetString ( 61121 ) ) ;
		}
		closure.options = logger ;
		if ( closure.options == null ) {
			throw new System.ArgumentNullException ( StringLookup.GetString ( 27385 ) ) ;
		}
		return new System.Func<HandshakeParameters, ParseResult<HandshakeMessage2>, IExecutionContext, System.Threading.Tasks.Task<ResultBox<ParseResult<HandshakeMessage2>, Tls13Result<HandshakeMessage2>>>> ( closure.RunPipeline ) ;
	}
	/// <summary>
	/// An error result always passes. A parsed result passes only when its status is Completed and
	/// its type is Handshake.
	/// </summary>
	public static bool PassesFilter ( Tls13Result<HandshakeParameters> result , IExecutionContext context ) {
		if ( RecordPipeline.acceptError == null ) {
			RecordPipeline.acceptError = new System.Func<Tls13Error, bool> ( RecordPipeline.AcceptError ) ;
		}
		System.Func<Tls13Error, bool> onError = RecordPipeline.acceptError ;
		if ( RecordPipeline.isInitialHandshake == null ) {
			RecordPipeline.isInitialHandshake = new System.Func<HandshakeParameters, bool> ( RecordPipeline.IsInitialHandshake ) ;
		}
		return result.Match<bool> ( onError , RecordPipeline.isInitialHandshake ) ;
	}
	/// <summary>
	/// PipelineState holds everything the loop and its delegates share. The delegates read cursor
	/// and write current, collected and finished, so each is created once against the same state
	/// object.
	/// </summary>
	private static RecordPipeline.PipelineResult CollectRecords ( IBufferFactory source , ParseResult<HandshakeMessage2> start , HandshakeParameters parameters , IExecutionContext context , ILogSink logger ) {
		System.Func<MessageHeader, ParseResult<HandshakeMessage2>> selectNext = null ;
		System.Func<ParseResult<HandshakeMessage2>> readFirst = null ;
		System.Func<HandshakeMessage2, bool> collectRecord = null ;
		RecordPipeline.PipelineState state = new RecordPipeline.PipelineState () ;
		state.source = source ;
		state.logger = logger ;
		state.collected = new System.Collections.Generic.List<Tls13Result<HandshakeMessage2>> ( ) ;
		state.current = start ;
		state.cursor = RecordPipeline.GetInitialCursor ( parameters , state.current ) ;
		state.finished = false ;
		bool more ;
		do {
			// With no earlier parse, the first read parses straight from the cursor. Otherwise a
			// pending header from the last parse selects ReadRecord to continue that message, and
			// no header means a fresh Read.
			if ( state.current == null ) {
				state.current = state.source.Read ( state.cursor ) ;
			} else {
				Option<MessageHeader> next = state.current.Next ;
				if ( selectNext == null ) {
					selectNext = new System.Func<MessageHeader, ParseResult<HandshakeMessage2>> ( state.SelectNext ) ;
				}
				if ( readFirst == null ) {
					readFirst = new System.Func<ParseResult<HandshakeMessage2>> ( state.ReadFirst ) ;
				}
				state.current = next.Match<ParseResult<HandshakeMessage2>> ( selectNext , readFirst ) ;
			}
			Option<HandshakeMessage2> value = state.current.Value ;
			if ( collectRecord == null ) {
				collectRecord = new System.Func<HandshakeMessage2, bool> ( state.CollectRecord ) ;
			}
			if ( RecordPipeline.noMessage == null ) {
				RecordPipeline.noMessage = new System.Func<bool> ( RecordPipeline.NoMessage ) ;
			}
			// A parsed message is logged and collected and returns true, keeping the loop going.
			// No message returns false and ends it. Either way, the cursor then moves to the
			// unparsed remainder.
			more = value.Match<bool> ( collectRecord , RecordPipeline.noMessage ) ;
			state.cursor = state.current.Remainder ;
		} while ( more && ! state.cursor.IsEmpty && ! state.finished ) ;
		// When messages were collected, the index of the last one is recorded on the retry policy;
		// three messages record 2.
		if ( state.collected.Count != 0 ) {
			int lastIndex = state.collected.Count - 1 ;
			context.RetryPolicy.Record ( lastIndex ) ;
		} else {
			// With nothing collected, a single CountedMessage carrying ComputeCount's value makes
			// the returned sequence non-empty.
			int count = RecordPipeline.ComputeCount ( state.current ) ;
			state.collected.Add ( ( Tls13Result<HandshakeMessage2> ) new CountedMessage ( count ) ) ;
		}
		return new RecordPipeline.PipelineResult ( state.collected , state.current ) ;
	}
	/// <summary>
	/// An Info entry with the message's description is written only when Debug is enabled. A Debug
	/// entry with the message object itself is always attempted.
	/// </summary>
	private static void LogRecord ( ILogSink logger , HandshakeMessage2 message ) {
		bool debugEnabled = LoggerExtensions.IsEnabled ( logger , Rebex.LogLevel.Debug ) ;
		if ( debugEnabled ) {
			string format = StringLookup.GetString ( 28292 ) ;
			string msg = StringLookup.GetString ( 59618 ) ;
			object[] array = new object[] { message.GetDescription ( ) } ;
			LoggerExtensions.LogFormat ( logger , Rebex.LogLevel.Info , format , msg , array ) ;
		}
		string format2 = StringLookup.GetString ( 28292 ) ;
		string msg2 = StringLookup.GetString ( 61084 ) ;
		object[] array2 = new object[] { message } ;
		LoggerExtensions.LogFormat ( logger , Rebex.LogLevel.Debug , format2 , msg2 , array2 ) ;
	}
	/// <summary>
	/// Returns the header's BodyLength minus the remaining byte count, plus 5. For example, 20
	/// and 12 remaining give 8 + 5 = 13. With no header the result is 4 + 5 = 9.
	/// </summary>
	private static int ComputeCount ( ParseResult<HandshakeMessage2> result ) {
		RecordPipeline.CountClosure closure = new RecordPipeline.CountClosure () ;
		// The remaining count is kept in a closure because Match hands Distance only the header.
		closure.baseline = result.Remainder.Count ;
		Option<MessageHeader> next = result.Next ;
		System.Func<MessageHeader, int> distance = new System.Func<MessageHeader, int> ( closure.Distance ) ;
		if ( RecordPipeline.defaultDistance == null ) {
			RecordPipeline.defaultDistance = new System.Func<int> ( RecordPipeline.DefaultDistance ) ;
		}
		int v = next.Match<int> ( distance , RecordPipeline.defaultDistance ) ;
		return v + 5 ;
	}
	/// <summary>
	/// Only a ServerHello can end collection, and only when NeedsSupportedVersions is true. The
	/// cast expects every ServerHello-typed message to be a ServerHelloMessage; any other type
	/// throws InvalidCastException.
	/// </summary>
	private static bool IsFinalRecord ( HandshakeMessage2 message ) {
		RecordType type = message.Header.MessageType ;
		if ( type == RecordType.ServerHello ) {
			ServerHelloMessage serverHello = ( ServerHelloMessage ) message ;
			return serverHello.NeedsSupportedVersions ( ) ;
		}
		return false ;
	}
	/// <summary>
	/// Unconsumed bytes from the previous parse are placed before SecondBytes, so parsing resumes
	/// where it stopped; 3 leftover bytes and 10 new give a 13-byte cursor. A null or empty
	/// previous uses SecondBytes alone.
	/// </summary>
	private static Segment<byte> GetInitialCursor ( HandshakeParameters parameters , ParseResult<HandshakeMessage2> previous ) {
		if ( previous != null && ! previous.Remainder.IsEmpty ) {
			return SegmentExtensions.Concat<byte> ( previous.Remainder , parameters.SecondBytes ) ;
		}
		return parameters.SecondBytes ;
	}
	private static bool AcceptError ( Tls13Error error ) {
		return true ;
	}
	private static bool IsInitialHandshake ( HandshakeParameters parameters ) {
		return parameters.Status == HandshakeStatus.Completed && parameters.MessageType == AlertLevel.Handshake ;
	}
	private static bool NoMessage ( ) {
		return false ;
	}
	private static int DefaultDistance ( ) {
		return 4 ;
	}
	private sealed class PipelineClosure {
		public IBufferFactory source;
		public ILogSink options;
		public System.Threading.Tasks.Task<ResultBox<ParseResult<HandshakeMessage2>, Tls13Result<HandshakeMessage2>>> RunPipeline ( HandshakeParameters parameters , ParseResult<HandshakeMessage2> start , IExecutionContext context ) {
			RecordPipeline.PipelineResult outcome = RecordPipeline.CollectRecords ( source , start , parameters , context , options ) ;
			ParseResult<HandshakeMessage2> remainder = outcome.Remainder ;
			// Parameters are completed only when the last parse still holds unparsed bytes. The
			// records are then returned together with that parse result.
			if ( ! remainder.Remainder.IsEmpty ) {
				parameters.Complete ( ) ;
			}
			System.Collections.Generic.IEnumerable<Tls13Result<HandshakeMessage2>> records = outcome.Records ;
			return TaskExtensions2.ToTask<ResultBox<ParseResult<HandshakeMessage2>, Tls13Result<HandshakeMessage2>>> ( ResultFactory.CreateSequence<Tls13Result<HandshakeMessage2>, ParseResult<HandshakeMessage2>> ( remainder , records ) ) ;
		}
	}
	private sealed class PipelineState {
		public System.Collections.Generic.List<Tls13Result<HandshakeMessage2>> collected;
		public ParseResult<HandshakeMessage2> current;
		public Segment<byte> cursor;
		public bool finished;
		public IBufferFactory source;
		public ILogSink logger;
		public ParseResult<HandshakeMessage2> SelectNext ( MessageHeader header ) {
			return source.ReadRecord ( cursor , header ) ;
		}
		public ParseResult<HandshakeMessage2> ReadFirst ( ) {
			return source.Read ( cursor ) ;
		}
		/// <summary>
		/// finished is overwritten on every message, so it reflects only the latest one.
		/// </summary>
		public bool CollectRecord ( HandshakeMessage2 message ) {
			RecordPipeline.LogRecord ( logger , message ) ;
			collected.Add ( ( Tls13Result<HandshakeMessage2> ) message ) ;
			finished = RecordPipeline.IsFinalRecord ( message ) ;
			// current is reset to a result with no header but the same remainder, so the next
			// iteration takes the plain Read path instead of continuing a header.
			current = new ParseResult<HandshakeMessage2> ( Option<MessageHeader>.Empty , current.Remainder ) ;
			return true ;
		}
	}
	private sealed class CountClosure {
		public int baseline;
		public int Distance ( MessageHeader header ) {
			return ( int ) header.BodyLength - baseline ;
		}
	}
	/// <summary>
	/// Pairs the collected records with the last parse result. Both are settable only inside this
	/// struct.
	/// </summary>
	private struct PipelineResult {
		private System.Collections.Generic.IEnumerable<Tls13Result<HandshakeMessage2>> records;
		private ParseResult<HandshakeMessage2> remainder;
		public PipelineResult ( System.Collections.Generic.IEnumerable<Tls13Result<HandshakeMessage2>> records , ParseResult<HandshakeMessage2> remainder ) {
			this = default ( RecordPipeline.PipelineResult ) ;
			this.Records = records ;
			this.Remainder = remainder ;
		}
		public System.Collections.Generic.IEnumerable<Tls13Result<HandshakeMessage2>> Records {
			get {
				return this.records ;
			}
			private set {
				this.records = value ;
			}
		}
		public ParseResult<HandshakeMessage2> Remainder {
			get {
				return this.remainder ;
			}
			private set {
				this.remainder = value ;
			}
		}
	}
}
