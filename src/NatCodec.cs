/*
 * Converts numbers between word arrays (least significant word first) and hex text, byte buffers
 * and two's-complement byte ranges, and reads 32- or 64-bit values at any bit offset of a ulong
 * array. FromHexString sizes an array and hands it to ParseInto, which parses the text in 8-digit
 * chunks taken from its right end. ToSignedWords builds on ToTrimmedMagnitude and BytesToWords,
 * and uses NatBitwise and NatAdder to undo two's complement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal static class NatCodec
{
    public static void CopyWordsToBuffer(uint[] words, int offset, Segment<byte> buffer)
    {
        // Each word fills exactly four bytes, so a buffer whose size is not a multiple of four is
        // rejected before anything is written.
        int remainder = buffer.Count % 4;

        if (remainder > 0)
            throw new NotSupportedException(StringLookup.GetString(125067));

        int wordCount = buffer.Count / 4;
        int available = words.Length - offset;

        // Words are taken from offset on; e.g. a 12-byte buffer needs three words, so offset 2 in
        // a 4-word array throws.
        if (wordCount > available)
            throw new ArgumentOutOfRangeException(StringLookup.GetString(29800), StringLookup.GetString(125095));

        for (int index = 0; index < buffer.Count / 4; index++)
            ByteArrayUtilities.WriteUInt32LittleEndian(buffer.Array, buffer.Offset + index * 4, words[offset + index]);
    }

    /// <summary>
    /// Shared zero-length result for zero values; being empty, it cannot be changed through any
    /// caller.
    /// </summary>
    private static readonly uint[] EmptyWords = new uint[0];

    public static uint[] FromHexString(string text, int? minLength = null)
    {
        uint[] result;
        if (text.StartsWith(StringLookup.GetString(125263)))
        {
            // Eight hex digits per word, rounded up, with the first two characters not counted;
            // e.g. a 12-character prefixed text has 10 digits and needs 2 words, unless minLength
            // asks for more.
            int needed = (text.Length + 7 - 2) / 8;

            // calculate length
            int length = Math.Max(minLength.GetValueOrDefault(), needed);

            // create container
            result = new uint[length];
        }
        else
        {
            int needed = (text.Length + 7) / 8;

            // calculate length
            int length = Math.Max(minLength.GetValueOrDefault(), needed);

            // create container
            result = new uint[length];
        }

        // parse
        ParseInto(text, result);

        return result;
    }

    public static void ParseInto(string text, uint[] words)
    {
        if (words == null)
            throw new ArgumentNullException(StringLookup.GetString(9072));
        if (text == null)
            throw new ArgumentNullException(StringLookup.GetString(29800));

        bool hasPrefix;
        int length;

        if (text.StartsWith(StringLookup.GetString(125263)))
        {
            hasPrefix = true;

            // calculate length
            length = (text.Length + 7 - 2) / 8;

            if (words.Length < length)
                throw new ArgumentException(StringLookup.GetString(125260) + length + StringLookup.GetString(125210));
        }
        else
        {
            hasPrefix = false;

            // calculate length
            length = (text.Length + 7) / 8;

            if (words.Length < length)
                throw new ArgumentException(StringLookup.GetString(125260) + length + StringLookup.GetString(125210));
        }

        int index = 0;
        // Chunks come from the right end, so words[0] gets the lowest eight digits; e.g. 123456789
        // gives 0x23456789 then 0x1. Words past the last chunk keep their old values.
        foreach (string chunk in SplitChunks(text, 8, hasPrefix ? 2 : 0))
        {
            uint value = uint.Parse(chunk, System.Globalization.NumberStyles.HexNumber);
            words[index++] = value;
        }
    }

    private static IEnumerable<string> SplitChunks(string text, int chunkLength, int chunksStart)
    {
        for (int position = text.Length - chunkLength; position >= chunksStart; position -= chunkLength)
            yield return text.Substring(position, chunkLength);

        // Digits left over at the start, fewer than chunkLength, form the last and most
        // significant chunk.
        int tailLength = (text.Length - chunksStart) % chunkLength;
        if (tailLength > 0)
            yield return text.Substring(chunksStart, tailLength);
    }

    public static uint ExtractUint32(ulong[] words, int bitOffset)
    {
        int wordIndex = bitOffset / 64;
        ulong current = words[wordIndex];
        int shift = bitOffset % 64;

        if (shift == 0)
            return (uint)(current);

        ulong next;
        if (shift < 32)
            return (uint)(current >> shift);

        // With shift 32 or more the value spans two words, and a missing next word reads as zero;
        // e.g. offset 100 takes 28 bits from word 1 and 4 from word 2.
        if (wordIndex + 1 < words.Length)
            next = (words[wordIndex + 1]);
        else
            next = 0;

        // C# masks a ulong shift count to six bits, so shifting by bitOffset here acts as shifting
        // by shift.
        return (uint)(current >> bitOffset | next << (64 - bitOffset));
    }

    public static ulong ExtractUint64(ulong[] words, int bitOffset)
    {
        int wordIndex = bitOffset / 64;
        ulong current = words[wordIndex];
        int shift = bitOffset % 64;

        // This return is needed: with shift 0 the shift below would be by 64, which C# treats as
        // 0, so the whole next word would be ORed in.
        if (shift == 0)
            return current;

        ulong next;
        if (wordIndex + 1 < words.Length)
            next = words[wordIndex + 1];
        else
            next = 0;

        return current >> shift | next << (64 - shift);
    }

    public static uint[] BytesToWords(byte[] bytes, int offset, int length)
    {
        uint[] words;
        // Rounds up to whole words; e.g. 6 bytes give 2 words.
        words = new uint[(length + 3) / 4];

        FillWordsFromBytes(bytes, offset, length, words);
        return words;
    }

    public static void FillWordsFromBytes(byte[] bytes, int offset, int length, uint[] words)
    {
        int wholeWords = length / 4;

        // convert to uint[]
        for (int index = 0; index < wholeWords; index++)
            words[index] = ByteArrayUtilities.ReadUInt32(bytes, offset + index * 4);

        int rest = length % 4;
        if (rest > 0)
            words[wholeWords] = ByteArrayUtilities.ReadUIntOfLength(bytes, offset + wholeWords * 4, rest);
    }

    public static uint[] ToTrimmedMagnitude(byte[] bytes, int offset, int length)
    {
        // strip trailing zeros
        int used;
        // Counts back from the last byte, the most significant one here, past zero bytes; a range
        // of all zeros ends with used 0.
        for (used = length; used > 0; used--)
            if (bytes[offset + used - 1] != 0)
                break;

        if (used == 0)
            return EmptyWords;

        // convert
        return BytesToWords(bytes, offset, used);
    }

    public static uint[] ToSignedWords(byte[] bytes, int offset, int length, out int sign)
    {
        if (length == 0)
        {
            // zero
            sign = 0;
            return EmptyWords;
        }

        // test last byte's sign
        byte last = bytes[offset + length - 1];
        bool negative = (last & 0x80) > 0;

        // if positive, convert and calc sign
        if (!negative)
        {
            // convert
            uint[] magnitude = ToTrimmedMagnitude(bytes, offset, length);
            sign = magnitude.Length == 0 ? 0 : 1;
            return magnitude;
        }
        else
        {
            sign = -1;

            // convert
            uint[] words = BytesToWords(bytes, offset, length);

            // two's complement
            NatBitwise.Complement(words);

            // mask out unused bits
            uint mask;
            // (length - 1) % 4 + 1 is the number of bytes in the top word, 1 to 4; e.g. length 6
            // gives 2 and mask 0xFFFF. The long shift keeps 4 bytes from needing a 32-bit shift of
            // a uint.
            mask = unchecked((uint)((1L << ((length - 1) % 4 + 1) * 8) - 1));
            words[words.Length - 1] &= mask;

            // increment
            uint carry;
            NatAdder.AddWord(words, 1, out carry);

            // Unlike the positive path, this result is not trimmed of zero high words.
            if (carry == 0)
                return words;
            else
            {
                uint[] extended;
                extended = new uint[words.Length + 1];
                Array.Copy(words, extended, words.Length);
                extended[words.Length] = carry;

                return extended;
            }
        }
    }

    public static void CopyWordsToBytes(uint[] words, byte[] bytes, int offset, int length)
    {
        int rest = length % 4;

        if (rest != 0)
            throw new ArgumentException(StringLookup.GetString(125198));

        // Writes at most length bytes and zero-fills the rest; e.g. 2 words into 16 bytes write 8
        // and clear 8, and words beyond length are not written.
        int limit = Math.Min(length, words.Length * 4);

        int position;
        for (position = 0; position < limit; )
        {
            ByteArrayUtilities.WriteUInt32LittleEndian(bytes, offset + position, words[position / 4]);

            position += 4;
        }

        if (position < length)
            Array.Clear(bytes, offset + position, length - position);
    }
}
