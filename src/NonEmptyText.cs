using System;

/// <summary>
/// A text value that must not be null or empty, such as a curve name. A default instance holds no
/// text and fails when converted to a string.
/// </summary>
internal struct NonEmptyText
{
	[FieldOnly]
	private string text;
	[FieldOnly]
	private bool isValid;

	public NonEmptyText(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			throw new ArgumentException();
		}
		this.text = text;
		this.isValid = true;
	}

	public static explicit operator string(NonEmptyText value)
	{
		if (!value.isValid)
		{
			ExceptionHelpers.ThrowInvalidType<NonEmptyText>();
		}
		return value.text;
	}
}
