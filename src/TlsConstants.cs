/// <summary>
/// Shared limits, sizes and message strings for the TLS 1.3 layer.
/// </summary>
internal class TlsConstants
{
    /// <summary>
    /// Gets a string representation of &lt;NULL&gt;.
    /// </summary>
    public const string NullMarker = "<Null>";

    /// <summary>
    /// Gets a string representation of the TLS 1.3 protocol version.
    /// </summary>
    public const string Tls13Name = "TLS 1.3";

    /// <summary>
    /// A string representation of an invalid operation exception related to the disposal of a Tls13 object's instance.
    /// </summary>
    internal const string DisposedInstanceMessage = "TLS 1.3: Cannot access a disposed instance ({0}).";

    /// <summary>
    /// A fixed error message string for unexpected Tls13 errors.
    /// </summary>
    public const string UnexpectedErrorMessage = "TLS 1.3 - Unexpected error. See inner exception for details.";

    /// <summary>
    /// A fixed error message for a record counter overflow.
    /// </summary>
    public const string RecordCounterOverflowMessage = "TLS 1.3 Record counter overflow.";

    /// <summary>
    /// Four bytes, kept as a byte so it can be used directly as a byte count.
    /// </summary>
    public const byte ShortLengthSize = 4;

    /// <summary>
    /// Gets the contextual information that indicates that an attempt to read 0 bytes has resulted in the Stream.
    /// </summary>
    public const string ReceiveChannelClosedMessage = "Receive channel closed (read 0 bytes).";

    /// <summary>
    /// A string representation of an invalid operation exception related to the invalid state of an instance.
    /// </summary>
    public const string InvalidObjectMessage = "TLS 1.3: Object is not valid ({0}).";

    /// <summary>
    /// Gets the maximum number of plaintext bytes in a record.
    /// </summary>
    public const int MaxPlaintextLength = 16384;

    /// <summary>
    /// Gets the maximum number of encrypted bytes in a record.
    /// </summary>
    public const int MaxCiphertextLength = 16640;

    /// <summary>
    /// MaxPlaintextLength + 1 (16384 + 1), so a length check can use "less than" against this
    /// value.
    /// </summary>
    public const int MaxPlaintextLengthPlusOne = 16385;

    /// <summary>
    /// Gets the size of a TLS record header in bytes.
    /// </summary>
    public const int RecordHeaderLength = 5;

    /// <summary>
    /// A named zero byte, used for padding and comparisons.
    /// </summary>
    public const byte ZeroByte = 0;

    /// <summary>
    /// A string representation of the value that is not defined.
    /// </summary>
    public const string UndefinedValueMessage = "The value is not defined (0x{0:X}).";

    /// <summary>
    /// A message for an exception that is thrown when a stream does not contain expected number of bytes for an alert.
    /// </summary>
    public const string UnexpectedAlertSizeMessage = "Unexpected alert size.";

    /// <summary>
    /// A message for an exception that is thrown when a stream does not contain expected number of bytes for an extension.
    /// </summary>
    public const string InvalidDataForExtension = "Invalid raw (byte[]) data for extension.";

    /// <summary>
    /// Returned by index searches that find nothing.
    /// </summary>
    public const int NoIndex = -1;

    /// <summary>
    /// Handshake header size in bytes: one byte of message type and three bytes of length.
    /// </summary>
    public const int HandshakeHeaderLength = 4;

    /// <summary>
    /// Gets a zero length array reference.
    /// </summary>
    public static readonly byte[] EmptyBytes = new byte[0];
}
