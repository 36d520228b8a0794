/// <summary>
/// Multiplies two word arrays, least significant word first, column by column into result, which
/// needs left.Length + right.Length words. The shorter array is swapped into left, and the three
/// loops cover the columns where the diagonal of products grows, stays full width, and shrinks.
/// Each column sums its products' low and high halves separately, stores the low 32 bits and
/// carries the rest into the next column.
/// </summary>
internal static class NatMultiplier
{
    // Multiplies two uint arrays.
    public static void Multiply(uint[] left, uint[] right, uint[] result)
    {
        int rightLength = right.Length;
        int leftLength = left.Length;
        // Interlocked.Exchange stores right into left and returns the old left, which is assigned
        // to right, swapping the two.
        if (rightLength < leftLength)
            right = System.Threading.Interlocked.Exchange(ref left, right); // swap left <-> right

        ulong low = 0, high = 0;
        for (int column = 0; column < left.Length; column++)
        {
            for (int leftIndex = column, rightIndex = 0; leftIndex >= 0; leftIndex--, rightIndex++)
            {
                ulong product = (ulong)left[leftIndex] * right[rightIndex];
                low += (uint)product;
                high += product >> 32;
            }

            result[column] = (uint)low;
            low = (low >> 32) + high;
            high = 0;
        }

        for (int column = left.Length; column < right.Length; column++)
        {
            for (int leftIndex = left.Length - 1, rightIndex = column - leftIndex; leftIndex >= 0; leftIndex--, rightIndex++)
            {
                ulong product = (ulong)left[leftIndex] * right[rightIndex];
                low += (uint)product;
                high += product >> 32;
            }

            result[column] = (uint)low;
            low = (low >> 32) + high;
            high = 0;
        }

        for (int column = right.Length; column < right.Length + left.Length; column++)
        {
            for (int leftIndex = left.Length - 1, rightIndex = column - leftIndex; rightIndex < right.Length; rightIndex++, leftIndex--)
            {
                ulong product = (ulong)left[leftIndex] * right[rightIndex];
                low += (uint)product;
                high += product >> 32;
            }

            result[column] = (uint)low;
            low = (low >> 32) + high;
            high = 0;
        }
    }
}
