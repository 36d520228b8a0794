using System;

/// <summary>
/// Represents an extension of unknown type.
/// </summary>
internal struct UnknownExtensionType
{
	/// <summary>
	/// Format string taking the extension type as its single argument.
	/// </summary>
	private const string CouldNotCreateMessage = "Could not create typed unknown extension {0}.";

	/// <summary>
	/// <see cref="Func{T1,T2}"/> to <see cref="UnknownExtensionType"/> conversion method.
	/// </summary>
	public static Func<TlsExtension, UnknownExtensionType> Parser
	{
		get { return parser; }
	}

	/// <summary>
	/// Every conversion to this type throws, so Parser never yields a value and only reports which
	/// type could not be handled.
	/// </summary>
	private static UnknownExtensionType FromExtension(TlsExtension @extension)
	{
		throw new InvalidOperationException(
			string.Format(CouldNotCreateMessage, @extension.ExtensionType));
	}

	[FieldOnly]
	private static Func<TlsExtension, UnknownExtensionType> parser = new Func<TlsExtension, UnknownExtensionType>(FromExtension);
}
