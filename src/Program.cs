using System;
using System.Windows.Forms;
using System.Text;
using System.Security.Principal;

internal class SequencePair
{
    private Segment<byte> first;
    private Segment<byte> second;

    public SequencePair(Segment<byte> first, Segment<byte> second)
    {
        // Only First is checked; Second may be null, so readers of Second must handle that case.
        if (first.IsNull)
        {
            throw new ArgumentNullException(StringLookup.GetString(3484));
        }
        First = first;
        Second = second;
    }

    public Segment<byte> First
    {
        get { return first; }
        // Setters are private, so both segments are fixed once the constructor returns.
        private set { first = value; }
    }

    public Segment<byte> Second
    {
        get { return second; }
        private set { second = value; }
    }
}
