/*
 * Holds an info request: a name, an instruction, a language tag and a list of prompts, each paired
 * with an echo flag. Parsing reads the three strings, a prompt count, then a string and a flag per
 * prompt into two parallel arrays. WritePayload emits the same layout, replacing a null language
 * or prompt with an empty string. The building constructor maps its four parameters onto these
 * fields in order.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Protocols.Ssh.Packets;

internal class UserAuthInfoRequestPacket : ChannelPacket
{
    private string name;
    private string instruction;
    private string language;
    private string[] prompts;
    private bool[] echoFlags;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteString(this.name);
        buffer.WriteString(this.instruction);
        buffer.WriteString((this.language == null) ? "" : this.language);
        int N = this.prompts.Length;
        buffer.WriteUInt32BigEndian((uint) N);
        for (int i = 0; i < N; i++)
        {
            string str = this.prompts[i];
            if (str == null)
            {
                str = "";
            }
            buffer.WriteString(str);
            // Indexes echoFlags by prompt position, which relies on the length check in the
            // building constructor.
            buffer.WriteBool(this.echoFlags[i]);
        }
    }

    public UserAuthInfoRequestPacket(BinaryBuffer packet) : base(SshPacketType.SSH_MSG_USERAUTH_PK_OK)
    {
        try
        {
            this.name = packet.ReadBlockString();
            this.instruction = packet.ReadBlockString();
            this.language = packet.ReadBlockString();
            int N = packet.ReadInt32BigEndian();
            // The count is read as signed, so a value of 2^31 or more shows as negative and is
            // rejected. The throw inside try is caught below and rewrapped with the same reason.
            if (N < 0)
            {
                throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993));
            }
            List<string> promptList = new List<string>();
            List<bool> echoList = new List<bool>();
            for (int i = 0; i < N; i++)
            {
                promptList.Add(packet.ReadBlockString());
                echoList.Add(packet.ReadBool());
            }
            this.prompts = promptList.ToArray();
            this.echoFlags = echoList.ToArray();
        }
        catch (Exception exception)
        {
            throw new ProtocolException(false, SshDisconnectReason.ProtocolError, StringLookup.GetString(116993), exception);
        }
    }

    public UserAuthInfoRequestPacket(string gssApiAlgorithmName, string serviceName, string[] supportedMechs, bool[] partialSuccess) : base(SshPacketType.SSH_MSG_USERAUTH_PK_OK)
    {
        this.name = gssApiAlgorithmName;
        this.instruction = serviceName;
        this.language = "";
        this.prompts = supportedMechs;
        this.echoFlags = partialSuccess;
        // Prompts and flags must be equally long, so three prompts need three flags. A null array
        // throws on Length before this check runs.
        if (this.prompts.Length != this.echoFlags.Length)
        {
            throw new ProtocolException(false, SshDisconnectReason.ByApplication, StringLookup.GetString(119956));
        }
    }

    public string Name
    {
        get
        {
            return this.name;
        }
    }

    public string Instruction
    {
        get
        {
            return this.instruction;
        }
    }

    public string[] Prompts
    {
        get
        {
            return this.prompts;
        }
    }

    public bool[] EchoFlags
    {
        get
        {
            return this.echoFlags;
        }
    }
}
