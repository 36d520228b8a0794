/// <summary>
/// Writes a count of 1 and then the password, matching the base layout for a one-item response
/// list.
/// </summary>
internal class UserAuthSingleResponsePacket : UserAuthInfoResponsePacket
{
    private string password;

    protected override void WritePayload(BinaryBuffer buffer)
    {
        buffer.WriteUInt32BigEndian(1);
        buffer.WriteString(this.password);
    }

    public UserAuthSingleResponsePacket(string password)
    {
        this.password = password;
    }
}
