/// <summary>
/// Converts between chars and bytes one to one: each char becomes exactly one byte and each byte
/// exactly one char, and any value above maxChar is replaced by '?'. The web name and code page are
/// fixed at construction and returned unchanged. GetBytes and GetChars check their arguments, then
/// copy element by element. Because of the one-to-one mapping, every count method returns its input
/// count.
/// </summary>
internal class SingleByteEncoding : System.Text.Encoding {
    public const int UsAsciiCodePage = 20127;
    private readonly string webName;
    private readonly int codePage;
    private readonly int maxChar;
    /// <summary>
    /// maxChar is the highest value passed through unchanged; with maxChar 127, char 0xE9 (233) is
    /// written as '?' (byte 63).
    /// </summary>
    public SingleByteEncoding(string webName, int codePage, int maxChar) {
        this.webName = webName;
        this.codePage = codePage;
        this.maxChar = maxChar;
    }
    public override string WebName {
        get {
            return webName;
        }
    }
    public override int CodePage {
        get {
            return codePage;
        }
    }
    public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) {
        if (chars == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(127209));
        }
        if (bytes == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(127203));
        }
        // An index equal to the array length is accepted, so an empty range at the very end of the
        // array is valid.
        if (charIndex < 0 || charIndex > chars.Length) {
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(127133), charIndex, StringLookup.GetString(78499));
        }
        if (charCount < 0 || charIndex + charCount > chars.Length) {
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(127123), charCount, StringLookup.GetString(78707));
        }
        if (byteIndex < 0 || byteIndex > bytes.Length) {
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(127113), byteIndex, StringLookup.GetString(78602));
        }
        // Output space is checked against charCount because each char produces one byte; writing 5
        // chars at byteIndex 3 into a 6-byte array fails, since 3 + 5 = 8 > 6.
        if (byteIndex + charCount > bytes.Length) {
            throw new System.ArgumentException(StringLookup.GetString(78809));
        }
        for (int i = 0; i < charCount; i++) {
            int value = chars[charIndex + i];
            if (value > maxChar) {
                value = '?';
            }
            bytes[byteIndex + i] = (byte)value;
        }
        // Bytes written always equal chars read, so the input count is returned.
        return charCount;
    }
    public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) {
        if (bytes == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(127203));
        }
        if (chars == null) {
            throw new System.ArgumentNullException(StringLookup.GetString(127209));
        }
        if (byteIndex < 0 || byteIndex > bytes.Length) {
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(127113), byteIndex, StringLookup.GetString(78499));
        }
        if (byteCount < 0 || byteIndex + byteCount > bytes.Length) {
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(39363), byteCount, StringLookup.GetString(78707));
        }
        if (charIndex < 0 || charIndex > chars.Length) {
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(127133), charIndex, StringLookup.GetString(78602));
        }
        // As in GetBytes, each byte yields one char, so byteCount is the space needed in chars.
        if (charIndex + byteCount > chars.Length) {
            throw new System.ArgumentException(StringLookup.GetString(78809));
        }
        for (int i = 0; i < byteCount; i++) {
            int value = bytes[byteIndex + i];
            // Input bytes range from 0 to 255, so with maxChar 255 or higher no byte is ever
            // replaced.
            if (value > maxChar) {
                value = '?';
            }
            chars[charIndex + i] = (char)value;
        }
        return byteCount;
    }
    public override int GetByteCount(char[] chars, int index, int count) {
        // Each char maps to one byte, so the count does not depend on the chars or the index.
        return count;
    }
    public override int GetCharCount(byte[] bytes, int index, int count) {
        return count;
    }
    /// <summary>
    /// No extra room is reserved, because no char, not even a surrogate half, yields more than one
    /// byte.
    /// </summary>
    public override int GetMaxByteCount(int charCount) {
        return charCount;
    }
    public override int GetMaxCharCount(int byteCount) {
        return byteCount;
    }
    public override bool IsSingleByte {
        get {
            return true;
        }
    }
}
