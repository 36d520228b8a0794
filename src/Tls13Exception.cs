/*
 * A serializable AlertException that adds no state and overrides nothing. Each constructor passes
 * its arguments unchanged to the base constructor that takes the same arguments.
 */
using System;
using System.Runtime.Serialization;

/// <summary>
/// Base class for all TLS Domain exceptions.
/// </summary>
[Serializable]
internal class Tls13Exception : AlertException
{
    public Tls13Exception()
    {
    }

    /// <summary>
    /// The alert is an Option, so callers can pass an empty one as well as a CipherSpec2.
    /// </summary>
    public Tls13Exception(Option<CipherSpec2> tlsAlertPayload) : base(tlsAlertPayload)
    {
    }

    public Tls13Exception(string message) : base(message)
    {
    }

    public Tls13Exception(string message, Option<CipherSpec2> tlsAlertPayload) : base(message, tlsAlertPayload)
    {
    }

    public Tls13Exception(string message, Exception innerException, Option<CipherSpec2> tlsAlertPayload) : base(message, innerException, tlsAlertPayload)
    {
    }

    public Tls13Exception(string message, Exception e) : base(message, e)
    {
    }

    /// <summary>
    /// Used to rebuild the instance during deserialization.
    /// </summary>
    protected Tls13Exception(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
