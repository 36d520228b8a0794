/// <summary>
/// Creates a logging callback that writes verbose, lazily built descriptions of a payload and its
/// execution context to a log sink. CreateLogHandler rejects a null sink and captures it. Each call
/// returns an already completed task and skips all work when the sink's level is Off. It always
/// logs a context line, and logs a second line with the context's own description only when the
/// context reports completion.
/// </summary>
static class LogForwarder {
	public static System.Func<object, IExecutionContext, System.Threading.Tasks.Task> CreateLogHandler ( ILogSink logger ) {
		LogForwarder.LogClosure closure = new LogForwarder.LogClosure () ;
		closure.logger = logger ;
		if ( closure.logger == null ) {
			throw new System.ArgumentNullException ( StringLookup.GetString ( 27385 ) ) ;
		}
		return new System.Func<object, IExecutionContext, System.Threading.Tasks.Task> ( closure.ForwardLog ) ;
	}
	private sealed class LogClosure {
		public ILogSink logger;
		public System.Threading.Tasks.Task ForwardLog ( object payload , IExecutionContext context ) {
			LogForwarder.LogClosure.LogMessageClosure message = new LogForwarder.LogClosure.LogMessageClosure () ;
			message.owner = this ;
			message.payload = payload ;
			message.context = context ;
			// Returning here avoids building even the delegate-backed entries when logging is
			// switched off.
			if ( this.logger.Level == Rebex.LogLevel.Off ) {
				return CompletedTasks.Completed ;
			}
			// A delegate is passed rather than a string, so the id, retry attempt and payload text
			// are formatted inside LogLazy rather than here.
			LoggerExtensions.LogLazy ( this.logger , Rebex.LogLevel.Verbose , StringLookup.GetString ( 28292 ) , new System.Func<string> ( message.DescribeContext ) ) ;
			if ( message.context.IsCompleted ) {
				string format = StringLookup.GetString ( 28292 ) ;
				LoggerExtensions.LogLazy ( this.logger , Rebex.LogLevel.Verbose , format , new System.Func<string> ( message.DescribeMessage ) ) ;
			}
			return CompletedTasks.Completed ;
		}
		internal sealed class LogMessageClosure {
			public LogForwarder.LogClosure owner;
			public object payload;
			public IExecutionContext context;
			public string DescribeContext ( ) {
				string format = StringLookup.GetString ( 59703 ) ;
				// ToStringOrDefault is used for the payload, which may be null.
				object[] array = new object[] { this.context.Id , this.context.RetryPolicy.Attempt , ObjectExtensions.ToStringOrDefault ( this.payload ) } ;
				return StringUtilities.Format ( format , array ) ;
			}
			public string DescribeMessage ( ) {
				string format = StringLookup.GetString ( 59897 ) ;
				object[] array = new object[] { this.context.Describe ( ) } ;
				return StringUtilities.Format ( format , array ) ;
			}
		}
	}
}
