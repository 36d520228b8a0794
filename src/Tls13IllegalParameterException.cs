/*
 * An AlertException that attaches one shared fatal IllegalParameter alert in each public
 * constructor and reports PaddingMode2.IllegalParameter as its AlertKind. The protected
 * constructor rebuilds the instance from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
internal class Tls13IllegalParameterException : AlertException
{
    /// <summary>
    /// Created once and reused by every instance.
    /// </summary>
    private static readonly Option<CipherSpec2> IllegalParameterAlert = new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.IllegalParameter);

    public Tls13IllegalParameterException() : base(IllegalParameterAlert)
    {
    }

    public Tls13IllegalParameterException(string message) : base(message, IllegalParameterAlert)
    {
    }

    public Tls13IllegalParameterException(string message, Exception e) : base(message, e, IllegalParameterAlert)
    {
    }

    protected Tls13IllegalParameterException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }

    public override PaddingMode2 AlertKind
    {
        get { return PaddingMode2.IllegalParameter; }
    }
}
