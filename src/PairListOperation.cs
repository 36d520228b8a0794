/*
 * Carries a count and a flat string array under the version message; Write emits the count as
 * big-endian 32 bits, then every string, with null written as an empty string.
 */
using System;

internal class PairListOperation : Operation2
{
    private readonly int count;
    private readonly string[] pairs;
    public PairListOperation(int count, string[] pairs) : base(ProtocolMessage.Version)
    {
        // The array must hold whole pairs, so an odd length throws.
        if (pairs.Length % 2 != 0)
        {
            throw new ArgumentException(StringLookup.GetString(108439), StringLookup.GetString(54927));
        }
        this.count = count;
        this.pairs = pairs;
    }
    /// <summary>
    /// Only the big-endian count is read from the buffer.
    /// </summary>
    public PairListOperation(BinaryBuffer buffer) : base(ProtocolMessage.Version)
    {
        count = buffer.ReadInt32BigEndian();
    }
    public int Count
    {
        get
        {
            return this.count;
        }
    }
    public override void Write(BinaryBuffer buffer)
    {
        buffer.WriteInt32BigEndian(count);
        for (int i = 0; i < pairs.Length; i++)
        {
            string text = pairs[i];
            if (text == null)
            {
                buffer.WriteString("");
            }
            else
            {
                buffer.WriteString(text);
            }
        }
    }
}
