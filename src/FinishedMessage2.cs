/*
 * Carries the Finished message's verify data, the whole body after the four-byte header, either
 * parsed from a received message or supplied for sending.
 */
using System;
using Rebex.Net;

internal class FinishedMessage2 : HandshakeMessage3
{
	private byte [] verifyData;

	public override int Length => verifyData.Length + 4;

	public override void WriteTo(byte[] buffer, int offset)
	{
		base.WriteTo(buffer, offset);
		verifyData.CopyTo (buffer, offset + 4);
	}

	public byte [] VerifyData => verifyData;

	public FinishedMessage2 (byte [] buffer, int offset, int length)
		: base (TlsContentType2.Finished)
	{
		// At least one byte of verify data is required beyond the header; a five-byte message
		// yields one byte.
		if (length < 5)
			throw new TlsException (AlertCode.DecodeError, StringLookup.GetString (473));

		verifyData = new byte [length - 4];
		Array.Copy (buffer, offset + 4, verifyData, 0, length - 4);
	}

	public FinishedMessage2 (byte [] verifyData)
		: base (TlsContentType2.Finished)
	{
		this.verifyData = verifyData;
	}
}
