using System.Text;

/// <summary>
/// One of the code pages TextEncodings lists by index: it answers under the listed name and
/// leaves the conversion to the framework's encoding for that code page.
/// </summary>
internal class CodePageEncoding : Encoding
{
	private readonly string webName;
	private readonly Encoding inner;

	public CodePageEncoding(int index, string webName, int codePage)
		: base(codePage)
	{
		this.webName = webName;
		this.inner = Encoding.GetEncoding(codePage);
	}

	public override string WebName
	{
		get { return webName; }
	}

	public override int GetByteCount(char[] chars, int index, int count)
	{
		return inner.GetByteCount(chars, index, count);
	}

	public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
	{
		return inner.GetBytes(chars, charIndex, charCount, bytes, byteIndex);
	}

	public override int GetCharCount(byte[] bytes, int index, int count)
	{
		return inner.GetCharCount(bytes, index, count);
	}

	public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
	{
		return inner.GetChars(bytes, byteIndex, byteCount, chars, charIndex);
	}

	public override int GetMaxByteCount(int charCount)
	{
		return inner.GetMaxByteCount(charCount);
	}

	public override int GetMaxCharCount(int byteCount)
	{
		return inner.GetMaxCharCount(byteCount);
	}
}
