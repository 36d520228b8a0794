/*
 * Builds and parses an authentication request: user name, service name, then a method name whose
 * value decides which fields follow. Each building constructor fixes the method from a looked-up
 * name and fills only the fields that method uses. WritePayload switches on the method to write
 * those fields, and the parsing constructor switches on the received method to read them back.
 * Fields a method does not use stay null.
 */
using System;
using Rebex.Net.Protocols.Ssh.Packets;

internal class UserAuthRequestPacket : ChannelPacket
{
    private string userName;
    private string serviceName;
    private string methodName;
    private string password;
    private string newPassword;
    private string[] mechanisms;
    private string algorithmName;
    private byte[] keyBlob;
    private byte[] signature;
    private byte[] gssToken;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteString(this.userName);
        buffer.WriteString(this.serviceName);
        // A null or unrecognised method name falls through to the end. It is then sent as the same
        // looked-up name the two-argument constructor uses, with nothing after it.
        string methodName = this.methodName;
        if (methodName != null)
        {
            if (methodName == StringLookup.GetString(25626))
            {
                buffer.WriteString(this.methodName);
                // The bool tells the reader whether a new password string follows. It is true only
                // when newPassword is set, and only parsing sets it.
                buffer.WriteBool(this.newPassword != null);
                buffer.WriteString(this.password);
                if (this.newPassword != null)
                {
                    buffer.WriteString(this.newPassword);
                }
                return;
            }
            if (methodName == StringLookup.GetString(21089))
            {
                buffer.WriteString(this.methodName);
                // The flag tells the reader whether a signature block follows the key blob. A null
                // signature sends the request without one.
                buffer.WriteBool(this.signature != null);
                buffer.WriteString(this.algorithmName);
                buffer.WriteBlock(this.keyBlob);
                if (this.signature != null)
                {
                    buffer.WriteBlock(this.signature);
                }
                return;
            }
            if (methodName == StringLookup.GetString(21110))
            {
                buffer.WriteString(this.methodName);
                // An empty string is written between the method name and the list of mechanisms.
                buffer.WriteString("");
                buffer.WriteStringArray(this.mechanisms);
                return;
            }
            if (methodName == StringLookup.GetString(120033))
            {
                buffer.WriteString(this.methodName);
                buffer.WriteBlock(this.gssToken);
                return;
            }
        }
        buffer.WriteString(StringLookup.GetString(27622));
    }

    /// <summary>
    /// Builds a request with no credentials, using the fallback method name that WritePayload
    /// writes with nothing after it.
    /// </summary>
    public UserAuthRequestPacket(string userName, string serviceName) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
    {
        this.userName = userName;
        this.serviceName = serviceName;
        this.methodName = StringLookup.GetString(27622);
    }

    /// <summary>
    /// Builds a plain password request. newPassword stays null, so the flag written is false and no
    /// second password follows.
    /// </summary>
    public UserAuthRequestPacket(string userName, string serviceName, string password) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
    {
        this.userName = userName;
        this.serviceName = serviceName;
        this.methodName = StringLookup.GetString(25626);
        this.password = password;
    }

    public UserAuthRequestPacket(string userName, string serviceName, byte[] gssToken) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
    {
        this.userName = userName;
        this.serviceName = serviceName;
        this.methodName = StringLookup.GetString(120033);
        this.gssToken = gssToken;
    }

    public UserAuthRequestPacket(string userName, string serviceName, string[] mechanisms) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
    {
        this.userName = userName;
        this.serviceName = serviceName;
        this.methodName = StringLookup.GetString(21110);
        this.mechanisms = mechanisms;
    }

    public UserAuthRequestPacket(string userName, string serviceName, string algorithmName, byte[] blob, byte[] signature) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
    {
        this.userName = userName;
        this.serviceName = serviceName;
        this.methodName = StringLookup.GetString(21089);
        this.algorithmName = algorithmName;
        this.keyBlob = blob;
        this.signature = signature;
    }

    /// <summary>
    /// Any read failure is rewrapped as a ProtocolException with a protocol-error reason. This
    /// includes a flag that promises a field the buffer lacks.
    /// </summary>
    public UserAuthRequestPacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
    {
        try
        {
            this.userName = packet.ReadBlockString();
            this.serviceName = packet.ReadBlockString();
            this.methodName = packet.ReadBlockString();
            string methodName = this.methodName;
            // Methods without a branch here, including the one the mechanisms constructor uses,
            // read nothing past the method name and leave the mechanism list null.
            if (methodName != null)
            {
                // The fallback method name reads nothing more.
                if (!(methodName == StringLookup.GetString(27622)))
                {
                    if (methodName == StringLookup.GetString(25626))
                    {
                        bool flag;
                        flag = packet.ReadBool();
                        this.password = packet.ReadBlockString();
                        // Mirrors the writer: the flag read first decides whether a second
                        // password string is present.
                        if (flag)
                        {
                            this.newPassword = packet.ReadBlockString();
                        }
                    }
                    else if (methodName == StringLookup.GetString(21089))
                    {
                        bool flag;
                        flag = packet.ReadBool();
                        this.algorithmName = packet.ReadBlockString();
                        this.keyBlob = packet.ReadBlock();
                        // Without the flag, Signature stays null and the request carries only the
                        // algorithm name and key blob.
                        if (flag)
                        {
                            this.signature = packet.ReadBlock();
                        }
                    }
                    else if (methodName == StringLookup.GetString(120033))
                    {
                        this.gssToken = packet.ReadBlock();
                    }
                }
            }
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public string UserName
    {
        get
        {
            return this.userName;
        }
    }

    public string ServiceName
    {
        get
        {
            return this.serviceName;
        }
    }

    public string MethodName
    {
        get
        {
            return this.methodName;
        }
    }

    public string Password
    {
        get
        {
            return this.password;
        }
    }

    public string NewPassword
    {
        get
        {
            return this.newPassword;
        }
    }

    public string AlgorithmName
    {
        get
        {
            return this.algorithmName;
        }
    }

    public byte[] KeyBlob
    {
        get
        {
            return this.keyBlob;
        }
    }

    public byte[] Signature
    {
        get
        {
            return this.signature;
        }
    }

    public byte[] GssToken
    {
        get
        {
            return this.gssToken;
        }
    }
}
