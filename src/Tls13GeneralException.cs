/*
 * An AlertException whose public constructors each pass Option<CipherSpec2>.Empty, so it carries
 * no alert. The parameterless constructor supplies a looked-up default message, and AlertKind
 * reports PaddingMode2.InternalError.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
internal class Tls13GeneralException : AlertException
{
    public Tls13GeneralException() : base(StringLookup.GetString(57115), Option<CipherSpec2>.Empty)
    {
    }

    public Tls13GeneralException(string message) : base(message, Option<CipherSpec2>.Empty)
    {
    }

    public Tls13GeneralException(string message, Exception e) : base(message, e, Option<CipherSpec2>.Empty)
    {
    }

    protected Tls13GeneralException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public override PaddingMode2 AlertKind
    {
        get { return PaddingMode2.InternalError; }
    }
}
