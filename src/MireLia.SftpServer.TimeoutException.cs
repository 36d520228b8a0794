using System;
using System.Runtime.Serialization;

/// <summary>
/// Exception raised by a semaphore.
/// </summary>
class SemaphoreException : Exception
{
    /// <summary>
    /// Instantiates a new instance of the SemaphoreException class.
    /// </summary>
    public SemaphoreException() { }
    /// <summary>
    /// Instantiates a new instance of the SemaphoreException class
    /// with the specified message.
    /// </summary>
    /// <param name="message">A description of the error.</param>
    public SemaphoreException(string message) : base(message) { }
    /// <summary>
    /// Instantiates a new instance of the SemaphoreException class
    /// with the specified message and inner exception.
    /// </summary>
    /// <param name="message">A description of the error.</param>
    /// <param name="innerException">An exception that caused this exception to occur.</param>
    public SemaphoreException(string message, Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// Instantiates a new instance of the SemaphoreException class
    /// with the specified SerializationInfo and StreamingContext.
    /// </summary>
    /// <param name="info">SerializationInfo that holds the serialized
    /// object data about the exception being thrown.</param>
    /// <param name="context">StreamingContext that contains contextual
    /// information about the source of destination.</param>
    protected SemaphoreException(SerializationInfo info, StreamingContext context) : base(info, context) { }
}
