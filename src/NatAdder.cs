/// <summary>
/// Adds into word arrays in place, least significant word first, passing each 64-bit sum's high
/// half on to the next word. AddWord returns the carry left after the top word, while AddInto needs
/// target to be at least as long as addend.
/// </summary>
internal static class NatAdder
{
    public static void AddWord(uint[] words, uint value, out uint carry)
    {
        ulong sum = value;

        // Stops early once no carry remains; e.g. {0xFFFFFFFF} plus 1 becomes {0} with carry 1.
        for (int index = 0; index < words.Length && sum > 0; index++)
        {
            ulong next = sum + words[index];

            sum = next;
            words[index] = (uint)sum;
            sum >>= 32;
        }

        carry = (uint)sum;
    }

    public static void AddInto(uint[] target, uint[] addend)
    {
        ulong carry = 0;
        int index;
        for (index = 0; index < addend.Length; index++)
        {
            ulong sum = carry + ((ulong)target[index] + (ulong)addend[index]);

            carry = sum;
            target[index] = (uint)(0xffffffffUL & carry);
            carry >>= 32;
        }

        if (carry > 0)
        {
            for (int position = addend.Length; position < target.Length && carry > 0; position++)
            {
                carry = carry + (ulong)(target[position]);
                target[position] = (uint)carry;
                carry >>= 32;
            }
        }
    }
}
