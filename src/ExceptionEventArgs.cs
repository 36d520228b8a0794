using System;

/// <summary>
/// Provides data for the handler processing error event.
/// </summary>
public class ExceptionEventArgs : EventArgs
{
    ThreadSession session;
    int port;
    Type exceptionType;
    Exception exception;

    /// <summary>
    /// Gets an object that contains information about the connection.
    /// </summary>
    public ThreadSession Session
    {
        get { return session; }
        private set { session = value; }
    }

    /// <summary>
    /// Gets the session ID.
    /// </summary>
    public int Port
    {
        get { return port; }
        private set { port = value; }
    }

    /// <summary>
    /// Gets the type of the handler.
    /// </summary>
    public Type ExceptionType
    {
        get { return exceptionType; }
        private set { exceptionType = value; }
    }

    /// <summary>
    /// Gets the <see cref="System.Exception" /> that occurred during the processing of client command.
    /// </summary>
    public Exception Exception
    {
        get { return exception; }
        private set { exception = value; }
    }

    internal ExceptionEventArgs(ThreadSession session, Type handlerType, Exception exception)
    {
        this.Session = session;
        // Port holds the session ID, not a network port; a null session throws here.
        this.Port = session.SessionId;
        // This is the type of the handler that raised the error, not the exception's own type; use
        // Exception.GetType() for that.
        this.ExceptionType = handlerType;
        this.Exception = exception;
    }
}
