/*
 * In-place bitwise operations on word arrays: flipping every bit, or ANDing with a mask.
 */
using System;

internal static class NatBitwise
{
    public static void Complement(uint[] words)
    {
        for (int index = 0; index < words.Length; index++)
            words[index] = ~words[index];
    }

    public static void AndInPlace(uint[] target, uint[] mask)
    {
        // Words beyond the mask count as ANDed with zero, so they are cleared.
        if (target.Length > mask.Length)
            Array.Clear(target, mask.Length, target.Length - mask.Length);

        int index;
        for (index = 0; index < mask.Length; index++)
            target[index] &= mask[index];
    }
}
