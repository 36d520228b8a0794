/*
 * Provides the usual exception constructor set: empty, message, message with inner exception, and
 * the serialization constructor.
 */
using System;
using System.Runtime.Serialization;

internal class PipelineException : Exception
{
    public PipelineException()
    {
    }

    public PipelineException(string message)
        : base(message)
    {
    }

    public PipelineException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    protected PipelineException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
}
