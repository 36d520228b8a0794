/// <summary>
/// Bundles four objects under different property names: an IConnection as Certificate, an ISocket
/// as Configuration, a TlsSocket3 as Transport and an IRecordProcessor as Session. The constructor
/// checks the arguments in parameter order and throws ArgumentNullException for the first null,
/// before any property is set. As a result, an instance never holds a null. The setters are private
/// and called only from the constructor, so the references stay fixed for the object's lifetime.
/// </summary>
internal class HandshakeContext2
{
    private IConnection certificate;
    private ISocket configuration;
    private TlsSocket3 transport;
    private IRecordProcessor session;
    public HandshakeContext2(IConnection connection, ISocket socket, TlsSocket3 tlsSocket, IRecordProcessor processor)
    {
        if (connection == null)
        {
            throw new System.ArgumentNullException(StringLookup.GetString(3345));
        }
        if (socket == null)
        {
            throw new System.ArgumentNullException(StringLookup.GetString(26998));
        }
        if (tlsSocket == null)
        {
            throw new System.ArgumentNullException(StringLookup.GetString(59032));
        }
        if (processor == null)
        {
            throw new System.ArgumentNullException(StringLookup.GetString(59019));
        }
        Certificate = connection;
        Configuration = socket;
        Transport = tlsSocket;
        Session = processor;
    }
    public IConnection Certificate
    {
        get
        {
            return certificate;
        }
        private set
        {
            certificate = value;
        }
    }
    public ISocket Configuration
    {
        get
        {
            return configuration;
        }
        private set
        {
            configuration = value;
        }
    }
    public TlsSocket3 Transport
    {
        get
        {
            return transport;
        }
        private set
        {
            transport = value;
        }
    }
    public IRecordProcessor Session
    {
        get
        {
            return session;
        }
        private set
        {
            session = value;
        }
    }
}
