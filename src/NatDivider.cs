/*
 * Divides multi-word numbers in place, least significant word first: the dividend's low words end
 * up holding the remainder, and quotient words go to a separate array that may be null, in which
 * case only the remainder is produced. Divide rejects a zero divisor, returns early on trivial
 * cases, and sends one-word divisors to a long-division loop and longer ones to Knuth's Algorithm
 * D, which estimates each quotient word from normalized top divisor words, corrects it and
 * subtracts.
 */
using System;
using System.Linq;

internal static class NatDivider
{
    // Main division tool
    // The integer part of dividend / divisor goes to quotient.
    // The remainder stays in dividend and its length is returned in dividendLength.
    public static void Divide(uint[] dividend, ref int dividendLength, uint[] divisor, int divisorLength, uint[] quotient, out int quotientLength)
    {
        if (divisorLength == 0)
            throw new DivideByZeroException();

        if (dividendLength == 0)
        {
            quotientLength = 0;
            return;
        }

        // A dividend with fewer words is already the remainder and is left untouched.
        if (dividendLength < divisorLength)
        {
            quotientLength = 0;
            return;
        }

        if (divisorLength == 1)
        {
            DivideBySingleWord(dividend, ref dividendLength, divisor[0], quotient, out quotientLength);
        }
        else
        {
            DivideMultiWord(dividend, ref dividendLength, divisor, divisorLength, quotient, out quotientLength);
        }
    }

    private static void DivideBySingleWord(uint[] dividend, ref int dividendLength, uint divisor, uint[] quotient, out int quotientLength)
    {
        int length = dividendLength;

        if (length != 1)
        {
            // We combine the current dividend with the remainder from the
            // previous division, then compute and store the new remainder.
            quotientLength = 0;
            // Runs from the top word down; e.g. {5, 1} divided by 3 gives quotient {1431655767},
            // remainder 0 and dividendLength 0.
            for (int index = length; index > 0; index--)
            {
                ulong current = CombineWords(index == length ? 0U : dividend[index], dividend[index - 1]);
                ulong digit = current / divisor;
                if (digit > 0UL)
                {
                    ulong product = digit * divisor;
                    // The difference is below the divisor, so it fits in this low word; the higher
                    // word is never read again and is left as it was.
                    dividend[index - 1] -= (uint)product;
                    // Zero digits are not written, so quotient should start zeroed; quotientLength
                    // becomes one past the highest nonzero digit, and stays 0 when quotient is
                    // null.
                    if (quotient != null)
                    {
                        quotient[index - 1] = (uint)digit;
                        if (quotientLength == 0)
                            quotientLength = index;
                    }
                }
            }
        }
        else
        {
            // Special case: we have only one uint-sized digit
            uint value = dividend[0];
            uint digit = value / divisor;
            if (quotient != null)
                quotient[0] = digit;
            quotientLength = 1;
            uint remainder = value - digit * divisor;
            dividend[0] = remainder;
        }

        dividendLength = dividend[0] == 0 ? 0 : 1;
    }

    /// <summary>
    /// Handles division by Knuth's Algorithm D in Art of Computer Programming.
    /// </summary>
    private static void DivideMultiWord(uint[] dividend, ref int dividendLength, uint[] divisor, int divisorLength, uint[] quotient, out int quotientLength)
    {
        // If the top divisorLength words of the dividend are not below the divisor, the quotient
        // needs one more word; e.g. 4 dividend and 2 divisor words give 2 or 3 quotient words.
        int comparison = CompareFrom(dividend, dividendLength - 1, divisor, divisorLength - 1);

        int extra = 0;
        if (comparison >= 0)
        {
            extra = 1;
        }

        quotientLength = dividendLength - divisorLength + extra;

        uint top;
        top = divisor[divisorLength - 1];
        uint second;
        second = divisor[divisorLength - 2];
        int highestBit;
        highestBit = NatBits.HighestSetBitIndex(top);
        // Only the top two divisor words are normalized, shifted left by shift bits, and only for
        // estimating digits; the arrays themselves are never shifted.
        int shift = 31 - highestBit;
        uint normalizedTop;
        uint normalizedSecond;
        // shift 0 is split out because C# treats a uint shift by 32 as a shift by 0, which would
        // OR second in unchanged.
        if (shift == 0)
        {
            normalizedTop = top;
            normalizedSecond = second;
        }
        else
        {
            normalizedTop = top << shift | second >> 32 - shift;
            normalizedSecond = second << shift | ((divisorLength >= 3) ? (divisor[divisorLength - 3] >> 32 - shift) : 0U);
        }

        // wordIndex always equals position + divisorLength, the top of the window being divided;
        // with an extra quotient word it starts one past the used words and reads as zero.
        int wordIndex = (extra == 0) ? dividendLength - 1 : dividendLength;
        int position;
        position = quotientLength - 1;

        while (position >= 0)
        {
            uint high;
            if (wordIndex >= dividendLength)
                high = 0U;
            else
                high = dividend[wordIndex];

            uint middle = dividend[wordIndex - 1];
            uint low;
            low = (wordIndex - 2 >= 0 ? dividend[wordIndex - 2] : 0U);
            ulong topWord = high;
            ulong current;
            uint next;
            if (shift == 0)
            {
                current = topWord << 32 | middle;
                next = low;
            }
            else
            {
                uint lowest;
                lowest = (wordIndex - 3 >= 0 ? dividend[wordIndex - 3] : 0U);
                current = topWord << (32 + shift) | (ulong)middle << shift | (ulong)low >> 32 - shift;
                next = (wordIndex - 2 >= 0 ? low << shift : 0U) | lowest >> 32 - shift;
            }

            ulong estimate;
            estimate = current / normalizedTop;
            ulong rest;
            rest = current % normalizedTop;

            // Caps the estimate at one word while keeping current equal to estimate *
            // normalizedTop + rest.
            if (estimate >= 4294967295U)
            {
                rest += (estimate - 4294967295U) * normalizedTop;
                estimate = 4294967295U;
            }

            // Lowers the estimate while the second divisor word shows it is too large, checked
            // only while rest fits in one word.
            while ((rest <= 0xffffffffU) && (estimate * normalizedSecond > CombineWords((uint)rest, next)))
            {
                rest += normalizedTop;
                estimate--;
            }

            // subtract divisor * estimate
            if (estimate > 0)
            {
                ulong borrow = 0;
                int target = position;
                // borrow carries each product's high half plus any underflow into the next word;
                // the window's top word is never written, only compared with what remains.
                for (int index = 0; index < divisorLength; index++)
                {
                    borrow += estimate * divisor[index];
                    uint part = (uint)borrow;
                    borrow >>= 32;
                    if (dividend[target] < part)
                        borrow++;
                    dividend[target] -= part;
                    target++;
                }

                // add back if required
                if (borrow > topWord)
                {
                    // A borrow above the top word means the estimate was one too large; adding the
                    // divisor back and dropping the final carry restores the window.
                    estimate--;

                    // Add the divisor back
                    borrow = 0;
                    for (int index = 0; index < divisorLength; index++)
                    {
                        borrow += (ulong)(divisor[index]) + (ulong)(dividend[position + index]);
                        dividend[position + index] = (uint)borrow; // There can be a carry in the end
                        borrow >>= 32;
                    }
                }

                // What remains fits in divisorLength words, so the unwritten top word falls
                // outside the new length.
                dividendLength = position + divisorLength;
            }

            if (quotient != null)
                quotient[position] = (uint)estimate;

            position--;
            wordIndex--;
        }

        // The remainder length is the divisor's length, with zero high words not trimmed.
        dividendLength = divisorLength;
    }

    private static ulong CombineWords(uint high, uint low)
    {
        return (ulong)high << 32 | low;
    }

    // Compares two uint arrays:
    //   left > right :  1
    //   left == right:  0
    //   left < right : -1
    private static int CompareFrom(uint[] left, int leftIndex, uint[] right, int rightIndex)
    {
        for (int leftPosition = leftIndex, rightPosition = rightIndex; leftPosition >= 0 && rightPosition >= 0; --leftPosition, --rightPosition)
        {
            uint leftWord = left[leftPosition];
            uint rightWord = right[rightPosition];
            if (leftWord < rightWord)
                return -1;
            if (leftWord > rightWord)
                return 1;
        }

        return 0;
    }
}
