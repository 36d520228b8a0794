/// <summary>
/// Builds a per-message step for a handshake state machine, plus a predicate that decides which
/// parsed messages count as transitions. CreateTransitionHandler captures a fallback state, an
/// entry factory and a guard in a closure. Each call of the returned delegate starts from the given
/// current state, or from the fallback when that is null, and lets the message visit it. The
/// outcome becomes a pair of next state and result. An error moves to a Failed entry. A success
/// moves to the context's target only when the guard allows it; otherwise it moves to a new Failed
/// entry with an internal-error result.
/// </summary>
static class HandshakeStateMachine {
	public const string InvalidTransitionFormat = "Handshake transition is not allowed: Initial state {0} - target state {1}.";
	private static System.Func<Tls13Error, bool> acceptError;
	private static System.Func<HandshakeMessage2, bool> isTransitionMessage;
	/// <summary>
	/// Throws ArgumentNullException when state or guard is null. The returned delegate shares the
	/// three captured values across every call.
	/// </summary>
	public static System.Func<HandshakeMessage2, IStreamEntry, System.Threading.Tasks.Task<ResultBox<IStreamEntry, Tls13Result<HandshakeContext>>>> CreateTransitionHandler ( IStreamEntry state , IEntryFactory transitionTable , IEntryComparer guard ) {
		HandshakeStateMachine.TransitionClosure closure = new HandshakeStateMachine.TransitionClosure () ;
		closure.state = state ;
		if ( closure.state == null ) {
			throw new System.ArgumentNullException ( StringLookup.GetString ( 59583 ) ) ;
		}
		closure.transitionTable = transitionTable ;
		closure.guard = guard ;
		if ( closure.guard == null ) {
			throw new System.ArgumentNullException ( StringLookup.GetString ( 59570 ) ) ;
		}
		return new System.Func<HandshakeMessage2, IStreamEntry, System.Threading.Tasks.Task<ResultBox<IStreamEntry, Tls13Result<HandshakeContext>>>> ( closure.ApplyTransition ) ;
	}
	/// <summary>
	/// Error results always pass. A message result passes unless its header type is MoreData, so
	/// only partial-data messages are filtered out.
	/// </summary>
	public static bool IsTransitionValid ( Tls13Result<HandshakeMessage2> result , IExecutionContext context ) {
		// Both delegates are created on first use and cached in static fields. The check is not
		// synchronized, so concurrent first calls may each create one, and the last write stays.
		if ( HandshakeStateMachine.acceptError == null ) {
			HandshakeStateMachine.acceptError = new System.Func<Tls13Error, bool> ( HandshakeStateMachine.AcceptError ) ;
		}
		System.Func<Tls13Error, bool> onError = HandshakeStateMachine.acceptError ;
		if ( HandshakeStateMachine.isTransitionMessage == null ) {
			HandshakeStateMachine.isTransitionMessage = new System.Func<HandshakeMessage2, bool> ( HandshakeStateMachine.IsTransitionMessage ) ;
		}
		return result.Match<bool> ( onError , HandshakeStateMachine.isTransitionMessage ) ;
	}
	/// <summary>
	/// Formats the keys of the from and to states into the looked-up format string and wraps the
	/// message as an internal-error result.
	/// </summary>
	private static Tls13Result<HandshakeContext> CreateTransitionError ( IStreamEntry from , IStreamEntry to ) {
		string format = StringLookup.GetString ( 59730 ) ;
		object[] array = new object[] { from.Key , to.Key } ;
		string message = StringUtilities.Format ( format , array ) ;
		return MonadExtensions.ToResult<HandshakeContext> ( Tls13Error.InternalErrorFrom ( ( Option<System.Exception> ) new Tls13Exception ( message ) ) ) ;
	}
	private static bool AcceptError ( Tls13Error error ) {
		return true ;
	}
	private static bool IsTransitionMessage ( HandshakeMessage2 message ) {
		return message.Header.MessageType != RecordType.MoreData ;
	}
	private sealed class TransitionClosure {
		public IStreamEntry state;
		public IEntryFactory transitionTable;
		public IEntryComparer guard;
		/// <summary>
		/// A null current falls back to the state captured when the handler was created, so the
		/// first call can pass null.
		/// </summary>
		public System.Threading.Tasks.Task<ResultBox<IStreamEntry, Tls13Result<HandshakeContext>>> ApplyTransition ( HandshakeMessage2 message , IStreamEntry current ) {
			HandshakeStateMachine.TransitionClosure.TransitionStepClosure context = new HandshakeStateMachine.TransitionClosure.TransitionStepClosure () ;
			context.parent = this ;
			context.currentState = current ;
			context.currentState = context.currentState ?? this.state ;
			// The message visits the current state to produce the result. Match sends an error to
			// ResolveState and a successful context to ResolveFailure, and the chosen pair is
			// wrapped in a task.
			context.result = message.Visit ( context.currentState ) ;
			return TaskExtensions2.ToTask<ResultBox<IStreamEntry, Tls13Result<HandshakeContext>>> ( context.result.Match<ResultBox<IStreamEntry, Tls13Result<HandshakeContext>>> ( new System.Func<Tls13Error, ResultBox<IStreamEntry, Tls13Result<HandshakeContext>>> ( context.ResolveState ) , new System.Func<HandshakeContext, ResultBox<IStreamEntry, Tls13Result<HandshakeContext>>> ( context.ResolveFailure ) ) ) ;
		}
		internal sealed class TransitionStepClosure {
			public HandshakeStateMachine.TransitionClosure parent;
			public Tls13Result<HandshakeContext> result;
			public IStreamEntry currentState;
			/// <summary>
			/// On an error, the machine stays on the current entry if it is already Failed;
			/// otherwise the factory adds a Failed entry derived from it. The original error result
			/// is returned unchanged alongside that state.
			/// </summary>
			public ResultBox<IStreamEntry, Tls13Result<HandshakeContext>> ResolveState ( Tls13Error error ) {
				IStreamEntry target = currentState ;
				if ( target.Key != EntryKind.Failed ) {
					target = parent.transitionTable.AddEntry ( currentState , EntryKind.Failed ) ;
				}
				return ResultFactory.CreateValue<Tls13Result<HandshakeContext>, IStreamEntry> ( target , result ) ;
			}
			public ResultBox<IStreamEntry, Tls13Result<HandshakeContext>> ResolveFailure ( HandshakeContext handshake ) {
				IStreamEntry target = handshake.Context ;
				// The guard judges the pair current to target. If it allows the pair, the machine
				// advances to the target and keeps the successful result.
				bool allowed = parent.guard.IsAllowed ( currentState , target ) ;
				if ( allowed ) {
					return ResultFactory.CreateValue<Tls13Result<HandshakeContext>, IStreamEntry> ( target , result ) ;
				}
				// A refused transition replaces the successful result with an internal error
				// naming both states, and always adds a new Failed entry, without the
				// already-Failed check ResolveState makes.
				Tls13Result<HandshakeContext> error = HandshakeStateMachine.CreateTransitionError ( currentState , target ) ;
				IStreamEntry failed = parent.transitionTable.AddEntry ( currentState , EntryKind.Failed ) ;
				return ResultFactory.CreateValue<Tls13Result<HandshakeContext>, IStreamEntry> ( failed , error ) ;
			}
		}
	}
}
