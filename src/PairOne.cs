/*
 * Immutable pair with value equality: both fields are fixed in the constructor, and the debugger
 * attributes hide those fields and step over the members.
 */
using System.Text;
using System.Diagnostics;

internal sealed class PairOne<T0, T1>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 leftValue;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 rightValue;
    [DebuggerHidden]
    public PairOne(T0 value1, T1 value2)
    {
        leftValue = value1;
        rightValue = value2;
    }

    public T0 LeftValue
    {
        get { return leftValue; }
    }

    public T1 RightValue
    {
        get { return rightValue; }
    }

    [DebuggerHidden]
    public override string ToString()
    {
        // Produces "{left, right}"; a null component contributes no text, so (null, 5) prints "{,
        // 5}".
        var b = new StringBuilder();
        b.Append("{");
        {
            b.Append(leftValue);
            b.Append(", ");
            b.Append(rightValue);
        }
        b.Append("}");
        return b.ToString();
    }

    [DebuggerHidden]
    public override bool Equals(object value)
    {
        {
            // Only another PairOne with the same type arguments can match, because the class is
            // sealed. The left values are compared first, and a mismatch there returns false
            // without checking the right values.
            var translateOffset = value as PairOne<T0, T1>;
            if (translateOffset != null)
            {
                var eoi = translateOffset as PairOne<T0, T1>;
                if (System.Collections.Generic.EqualityComparer<T0>.Default.Equals(leftValue, eoi.leftValue))
                    return System.Collections.Generic.EqualityComparer<T1>.Default.Equals(rightValue, eoi.rightValue);
            }
        }

        return false;
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        // Seeded multiply-and-add over both component hashes. Overflow wraps in the default
        // unchecked context, and null components contribute 0.
        int hash = -119408676;
        hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(leftValue);
        hash = hash * -1521134295 + System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(rightValue);
        return hash;
    }
}
