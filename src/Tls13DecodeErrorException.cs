/*
 * An AlertException in which every public constructor attaches one shared fatal DecodeError alert.
 * The protected constructor instead restores the instance from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
internal class Tls13DecodeErrorException : AlertException
{
    private static readonly Option<CipherSpec2> DecodeErrorAlert = new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.DecodeError);

    public Tls13DecodeErrorException() : base(DecodeErrorAlert)
    {
    }

    public Tls13DecodeErrorException(string message) : base(message, DecodeErrorAlert)
    {
    }

    public Tls13DecodeErrorException(string message, Exception e) : base(message, e, DecodeErrorAlert)
    {
    }

    protected Tls13DecodeErrorException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    /// <summary>
    /// Always reports PaddingMode2.DecodeError, whichever constructor built the instance.
    /// </summary>
    public override PaddingMode2 AlertKind
    {
        get { return PaddingMode2.DecodeError; }
    }
}
