/*
 * Converts the early_data extension between a typed value and its raw payload. The payload is a
 * two-byte length, followed by a four-byte size when one is present; a null MaxEarlyDataSize
 * stands for the empty form. CastFrom reads this layout and backs ExtensionParser. BuildExtension
 * writes it lazily through a delegate and refuses default instances.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

#pragma warning disable 1591

/// <summary>
/// early_data
/// </summary>
internal struct EarlyDataExtension : IEquatable<EarlyDataExtension>
{
	[FieldOnly]
	private static readonly Func<TlsExtension, EarlyDataExtension> _extensionParser = new Func<TlsExtension, EarlyDataExtension>(CastFrom);

	/// <summary>
	/// False in default instances, which BuildExtension refuses; it also takes part in equality and
	/// hashing.
	/// </summary>
	[FieldOnly]
	private readonly bool _isValid;

	public EarlyDataExtension(uint? maxEarlyDataSize) : this()
	{
		MaxEarlyDataSize = maxEarlyDataSize;
		_isValid = true;
	}

	public bool IsInitialized => _isValid;

	/// <summary>
	/// Client's maximum desired early data size.
	/// </summary>
	public uint? MaxEarlyDataSize { get; }

	public static Func<TlsExtension, EarlyDataExtension> ExtensionParser => _extensionParser;

	public static implicit operator TlsExtension(EarlyDataExtension earlyDataIndication)
	{
		return earlyDataIndication.BuildExtension();
	}

	public static explicit operator EarlyDataExtension(TlsExtension extension)
	{
		return CastFrom(extension);
	}

	private static EarlyDataExtension CastFrom(TlsExtension extension)
	{
		if (extension.ExtensionType != ExtensionType.EarlyData)
		{
			throw new InvalidCastException();
		}

		IStreamBuffer reader = new BinaryBuffer(extension.Data);
		var extensionLength = reader.ReadUInt16BigEndian();

		uint? maxEarlyDataSize;

		// Only zero means that no size is present; any other length value leads to a four-byte
		// read, and IsAtEnd below rejects leftover bytes.
		switch (extensionLength)
		{
			case 0:
				maxEarlyDataSize = null;
				break;
			default:
				maxEarlyDataSize = reader.ReadUInt32BigEndian();
				break;
		}

		if (!ByteReaderExtensions.IsAtEnd(reader))
		{
			throw new Tls13DecodeErrorException("Invalid data.");
		}

		return new EarlyDataExtension(maxEarlyDataSize);
	}

	public TlsExtension BuildExtension()
	{
		if (!IsInitialized)
		{
			ExceptionHelpers.ThrowInvalidType<EarlyDataExtension>();
		}

		// Copied to a local since a lambda inside a struct cannot capture this.
		var maxEarlyDataSize = MaxEarlyDataSize;
		// Example: a size of 16384 gives 4 here, written data 00 04 00 00 40 00, and GetLength 4 +
		// 4 = 8. A null size gives 00 00 and a GetLength of 4.
		var bytesToWrite = maxEarlyDataSize.HasValue ? (ushort) 4 : (ushort) 0;
		var writerAction = new Action<BinaryBuffer>(writer =>
			{
				writer.WriteUInt16BigEndian(bytesToWrite);
				if (maxEarlyDataSize.HasValue)
				{
					writer.WriteUInt32BigEndian(maxEarlyDataSize.Value);
				}
			});

		return new TypedExtension<EarlyDataExtension>(ExtensionType.EarlyData, this, writerAction, bytesToWrite);
	}

	public bool Equals(EarlyDataExtension other)
	{
		// Two null sizes compare equal through lifted nullable equality.
		return _isValid == other._isValid && MaxEarlyDataSize == other.MaxEarlyDataSize;
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj))
		{
			return false;
		}

		return obj is EarlyDataExtension && Equals((EarlyDataExtension) obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			return (_isValid.GetHashCode() * 397) ^ MaxEarlyDataSize.GetHashCode();
		}
	}
}
