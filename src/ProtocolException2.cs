using System;

/// <summary>
/// A client-detected protocol violation.
/// </summary>
internal class ProtocolException2 : Exception {
    /// <summary>
    /// Thrown when the peer breaks framing, for example with a bad length or data after close; the
    /// handlers catch it and close the stream.
    /// </summary>
    public ProtocolException2(string message)
        : base(message) {
    }
}
