/// <summary>
/// Checks the first two bytes of a stream as a zlib header before inflating, holding back a lone
/// first byte until more input arrives. When the header is invalid or names a method other than
/// deflate, the optional handler is called and the decoder is switched to headerless mode without
/// checksum verification, so the same bytes are then inflated as raw data.
/// </summary>
internal class PendingByteDecoder : ZlibDecompressor, IBufferedStream, IStreamReader
{
	private byte? pendingByte;

	private readonly System.Action noHeaderHandler;

	private readonly System.Action unknownMethodHandler;

	public PendingByteDecoder(System.Action noHeaderHandler, System.Action unknownMethodHandler)
	{
		this.noHeaderHandler = noHeaderHandler;
		this.unknownMethodHandler = unknownMethodHandler;
	}

	public new void SetInput(byte[] buffer, int offset, int count, ReadOptions options)
	{
		CheckArguments(buffer, offset, count, options);
		if (count == 0)
		{
			return;
		}
		if (IsFresh)
		{
			// A held byte is prepended: one held byte plus a 3-byte call gives a 4-byte array read
			// from offset 0.
			if (pendingByte.HasValue)
			{
				byte[] combined = new byte[count + 1];
				combined[0] = pendingByte.Value;
				pendingByte = null;
				System.Buffer.BlockCopy(buffer, offset, combined, 1, count);
				buffer = combined;
				offset = 0;
				count++;
			}
			else if (count < 2)
			{
				// A single first byte cannot be checked as a header yet, so it is kept and nothing
				// is inflated.
				pendingByte = buffer[offset];
				return;
			}
			if (!IsValidHeader(buffer[offset], buffer[offset + 1]))
			{
				System.Action action = noHeaderHandler;
				if (action != null)
				{
					action();
				}
				HasHeader = false;
				VerifyChecksum = false;
			}
			else if (!IsDeflateMethod(buffer[offset]))
			{
				System.Action action2 = unknownMethodHandler;
				if (action2 != null)
				{
					action2();
				}
				HasHeader = false;
				VerifyChecksum = false;
			}
		}
		Inflate(buffer, offset, count, options);
	}
}
