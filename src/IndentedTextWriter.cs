/*
 * Builds indented, line-based text in a StringBuilder. The indent string is the shared state:
 * WriteBlockHeader and IncreaseIndent add two spaces, while EndList and DecreaseIndent remove two,
 * never going below the constructor's level, so callers must pair them. Key=value, byte and list
 * helpers write the current indent first unless told otherwise, and ToString drops one trailing
 * newline.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal class IndentedTextWriter
{
	public enum ValueFormat
	{
		Unspecified,
		Null,
		Hex,
		Base64,
		Text
	}

	private const string NullText = "{NULL}";

	private const string EmptyText = "{EMPTY}";

	private static readonly string IndentUnit = new string(' ', 2);

	private const int InitialCapacity = 128;

	private const int IndentSize = 2;

	private readonly StringBuilder builder;

	private readonly int baseIndentLength;

	private string indent;

	public IndentedTextWriter()
		: this(1)
	{
	}

	/// <summary>
	/// Level n starts the indent at 2n spaces, which is also the floor for DecreaseIndent; the
	/// parameterless constructor uses level 1, that is, two spaces.
	/// </summary>
	public IndentedTextWriter(int indentLevel)
	{
		if (indentLevel < 0)
		{
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(55731), indentLevel, StringLookup.GetString(55718));
		}
		builder = new StringBuilder(128);
		baseIndentLength = indentLevel * 2;
		indent = ((indentLevel == 0) ? string.Empty : new string(' ', baseIndentLength));
	}

	public void WriteIndent()
	{
		builder.Append(indent);
	}

	public void WriteLine()
	{
		builder.Append('\n');
	}

	public void WriteValue(object value)
	{
		if (value == null)
		{
			builder.Append(StringLookup.GetString(55872));
		}
		else
		{
			StringBuilderExtensions.AppendValue(builder, value);
		}
	}

	public void WriteIndentedValue(object value)
	{
		WriteIndent();
		WriteValue(value);
	}

	public void WriteValueLine(object value)
	{
		WriteIndentedValue(value);
		WriteLine();
	}

	public void WriteKeyValue(string key, object value)
	{
		WriteIndent();
		builder.Append(key);
		builder.Append('=');
		StringBuilderExtensions.AppendValue(builder, value ?? StringLookup.GetString(55872));
	}

	public void WriteKeyValueLine(string key, object value)
	{
		WriteKeyValue(key, value);
		WriteLine();
	}

	public void WriteBytesKeyValue(string key, Segment<byte> data, ValueFormat format)
	{
		WriteBytesValue(key, data, format, true);
	}

	public void WriteBytesValue(string key, Segment<byte> data, ValueFormat format, bool writeIndent)
	{
		if (writeIndent)
		{
			WriteIndent();
		}
		builder.Append(key);
		builder.Append('=');
		// Null writes a prefix, the byte count and ']' instead of the bytes, while Hex, Base64 and
		// Text render the contents; empty data gives the same text used for empty block lists.
		// Unspecified throws ArgumentException.
		switch (format)
		{
		case ValueFormat.Null:
			builder.Append(StringLookup.GetString(55929));
			StringBuilderExtensions.AppendValue(builder, data.Count);
			builder.Append(']');
			break;
		case ValueFormat.Hex:
			// BitConverter.ToString joins hex pairs with hyphens, so bytes 0x0A and 0xFF give
			// "0A-FF".
			builder.Append(data.IsEmpty ? StringLookup.GetString(55923) : BitConverter.ToString(data.Array, data.Offset, data.Count));
			break;
		case ValueFormat.Base64:
			builder.Append(data.IsEmpty ? StringLookup.GetString(55923) : Convert.ToBase64String(data.Array, data.Offset, data.Count));
			break;
		case ValueFormat.Text:
			builder.Append(data.IsEmpty ? StringLookup.GetString(55923) : Encoding.UTF8.GetString(data.Array, data.Offset, data.Count));
			break;
		default:
			throw new ArgumentException(StringLookup.GetString(55915));
		}
	}

	public void WriteBytesKeyValueLine(string key, Segment<byte> data, ValueFormat format)
	{
		WriteBytesValueLine(key, data, format, true);
	}

	public void WriteBytesValueLine(string key, Segment<byte> data, ValueFormat format, bool writeIndent)
	{
		WriteBytesValue(key, data, format, writeIndent);
		WriteLine();
	}

	public void WriteListItems<T0>(string key, IEnumerable<T0> items)
	{
		WriteMappedList(key, items, (T0 a) => a.ToString());
	}

	public void WriteMappedList<T0>(string key, IEnumerable<T0> items, Func<T0, string> map)
	{
		WriteIndent();
		builder.Append(key);
		builder.Append(StringLookup.GetString(55910));
		// Only the first item lacks a separator, so three items give two separators, and an empty
		// sequence gives just the opening and closing text.
		bool flag = true;
		foreach (T0 item in items)
		{
			if (flag)
			{
				flag = false;
			}
			else
			{
				builder.Append(StringLookup.GetString(27109));
			}
			builder.Append(map(item));
		}
		builder.Append(StringLookup.GetString(55907));
	}

	public void WriteBlockList<T0>(string key, IEnumerable<T0> items, Action<T0> write)
	{
		WriteIndent();
		builder.Append(key);
		builder.Append('=');
		// The sequence is enumerated here to test for emptiness and again below to write, so it
		// must yield the same items both times. An empty list ends with a newline and no nesting.
		if (!items.GetEnumerator().MoveNext())
		{
			builder.Append(StringLookup.GetString(55923));
			builder.Append('\n');
			return;
		}
		builder.Append(StringLookup.GetString(55904));
		IncreaseIndent();
		foreach (T0 item in items)
		{
			WriteIndent();
			write(item);
		}
		DecreaseIndent();
		WriteIndent();
		builder.Append(StringLookup.GetString(55907));
	}

	/// <summary>
	/// Unlike WriteBlockHeader and EndList, BeginBlock and EndBlock leave the indent unchanged.
	/// </summary>
	public void BeginBlock(string name)
	{
		builder.Append(name);
		builder.Append('<');
	}

	public IndentedTextWriter EndBlock()
	{
		builder.Append(StringLookup.GetString(55907));
		return this;
	}

	public void WriteBlockHeader(string name)
	{
		builder.Append(name);
		builder.Append(StringLookup.GetString(55904));
		IncreaseIndent();
	}

	public IndentedTextWriter EndList()
	{
		DecreaseIndent();
		WriteIndent();
		builder.Append(StringLookup.GetString(55907));
		return this;
	}

	public void IncreaseIndent()
	{
		indent += IndentUnit;
	}

	public void DecreaseIndent()
	{
		// With a base of 2 and an indent of 6 spaces, successive calls give 4, then 2, and further
		// calls leave it at 2.
		if (indent.Length > baseIndentLength)
		{
			indent = indent.Substring(0, indent.Length - 2);
		}
	}

	public override string ToString()
	{
		// Only one trailing newline is dropped; earlier newlines are kept.
		if (builder.Length > 0 && builder[builder.Length - 1] == '\n')
		{
			return builder.ToString(0, builder.Length - 1);
		}
		return builder.ToString();
	}
}
