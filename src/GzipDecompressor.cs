/*
 * Parses a gzip member fed through SetInput. Header fields are collected in headerStream under a
 * state machine, body bytes go to an Inflater, and Deflate returns inflated data while summing its
 * CRC32 and length. When the inflater finishes, Deflate hands its unconsumed input back to
 * SetInput to read and check the 8-byte trailer. The input slice kept in inputBuffer, inputOffset
 * and inputCount lets that leftover be located, and after the trailer it marks where the next
 * member starts for EndStream and TryReadFromStream. TryReadFromStream pulls stream data until a
 * header is parsed.
 */
using System;
using System.IO;
using System.Text;
using Rebex.IO.Compression;
using IO = System.IO;

internal class GzipDecompressor: IBufferedStream, IStreamReader
{
	private readonly Inflater inflater;
	private byte[] inputBuffer;
	/// <summary>
	/// During header parsing, inputOffset instead marks where the current name or comment starts in
	/// headerStream.
	/// </summary>
	private int inputOffset;
	private int inputCount;
	private GzipFormat.WriteState state;
	private CompressionState status;
	private uint totalLength;
	/// <summary>
	/// Holds every header byte read so far, so field offsets are absolute (XLEN sits at 10); the
	/// trailer later overwrites its start.
	/// </summary>
	private MemoryStream headerStream;
	/// <summary>
	/// Counts the bytes still wanted by the current fixed-size field; ReadHeaderBytes counts it
	/// down.
	/// </summary>
	private int bytesNeeded;
	private GzipFormat.HeaderFlags flags;

	public string FileName {get; private set;}
	
	
	public System.Nullable<System.DateTime> ModificationTime {get; private set;}
	
	public string Comment {get; private set;}
	
	public bool IsInflaterFinished
	{
		get
		{
			return inflater.IsFinished;
		}
	}
	
	public CompressionState State
	{
		get
		{
			return status;
		}
	}

    private readonly Crc32Hash crc = new Crc32Hash();
	
	public GzipDecompressor()
	{
		bytesNeeded = 10;
		
		inflater = new Inflater();
		status = CompressionState.NeedsInput;
		state = GzipFormat.WriteState.Header;
	}
	
	/// <summary>
	/// Appends up to bytesNeeded input bytes to headerStream and advances the caller's cursors. It
	/// returns true once the field is complete, so a field split across calls resumes where it
	/// stopped.
	/// </summary>
	private bool ReadHeaderBytes(byte[] buffer, ref int offset, ref int count)
	{
		int readLength = bytesNeeded;

		if (readLength > count)
			readLength = count;

		headerStream.Write(buffer, offset, readLength);
		bytesNeeded -= readLength;

		offset += readLength;
		count -= readLength;
		
		return (bytesNeeded == 0);
	}
	
	// called when a header field has been read; selects the next optional field or the body.
	private void AdvanceHeaderState()
	{
		// Fields are checked in gzip order and only those past the current state, so each is
		// visited once. For example, flags 8|2 go Header, FileName, HeaderCrc, Body.
		if (state < GzipFormat.WriteState.ExtraLength && (flags & GzipFormat.HeaderFlags.ExtraFlag) != 0)
		{
			bytesNeeded = 2;
			state = GzipFormat.WriteState.ExtraLength;
			return;
		}

		if (state < GzipFormat.WriteState.FileName && (flags & GzipFormat.HeaderFlags.FileNameFlag) != 0)
		{
			// Names have no length field, so only the start position is noted and the state reads
			// up to a NUL.
			inputOffset = (int)headerStream.Position;
			state = GzipFormat.WriteState.FileName;
			return;
		}

		if (state < GzipFormat.WriteState.Comment && (flags & GzipFormat.HeaderFlags.CommentFlag) != 0)
		{
			inputOffset = (int)headerStream.Position;
			state = GzipFormat.WriteState.Comment;
			return;
		}

		if (state < GzipFormat.WriteState.HeaderCrc && (flags & GzipFormat.HeaderFlags.HeaderCrcFlag) != 0)
		{
			bytesNeeded = 2;
			state = GzipFormat.WriteState.HeaderCrc;
			return;
		}

		state = GzipFormat.WriteState.Body;
	}
	
	public void SetInput(byte[] buffer, int offset, int count, ReadOptions options)
	{
		if (status != CompressionState.NeedsInput)
			throw new InvalidOperationException("Cannot write to a closed encoder.");

		if (options != default(ReadOptions))
			throw new ArgumentException(StringLookup.GetString(34932), StringLookup.GetString(34829));

		if (buffer == null)
			throw new ArgumentNullException("buffer", StringLookup.GetString(36452));

		if (offset < 0)
			throw ExceptionFactory.ArgumentOutOfRange("offset", offset, "offset cannot be negative.");

		if (count < 0)
			throw ExceptionFactory.ArgumentOutOfRange("count", count, "count cannot be negative.");

		if ((offset + count) > buffer.Length)
			throw new ArgumentException("The sum of offset and count is greater than buffer length.");

		// Loops because one buffer may complete several header fields; a state that needs more
		// data breaks with count at 0 or returns.
		while (count > 0)
		{
			switch (state)
			{
				case GzipFormat.WriteState.Header:
				{
					// Created lazily and kept until EndStream, so later fields and the trailer
					// reuse it.
					if (headerStream == null)
						headerStream = new MemoryStream(bytesNeeded);

					if (!ReadHeaderBytes(buffer, ref offset, ref count))
						break;

					byte[] header = headerStream.GetBuffer();
					if (header[0] != 0x1f || header[1] != 0x8b || header[2] != 0x08)
					{
						// "PK" signature of a zip archive
						if (header[0] == 0x50 && header[1] == 0x4b)
							throw new InvalidCompressedDataException(StringLookup.GetString(38302));

						throw new InvalidCompressedDataException(StringLookup.GetString(38483));
					}

					flags = (GzipFormat.HeaderFlags)header[3];

					// A value of 0 means no time, leaving ModificationTime null.
					uint mtime = BitConverter.ToUInt32(header, 4);
					if (mtime != 0)
						ModificationTime = GzipFormat.UnixEpoch.AddSeconds(mtime);

					AdvanceHeaderState();
					break;
				}

				case GzipFormat.WriteState.ExtraLength:
					if (!ReadHeaderBytes(buffer, ref offset, ref count))
						break;

					// XLEN follows the 10 fixed bytes because FEXTRA is the first optional field.
					// An XLEN of 0 completes Extra on the next input byte without consuming it.
					bytesNeeded = BitConverter.ToUInt16(headerStream.GetBuffer(), 10);
					state = GzipFormat.WriteState.Extra;
					break;

				case GzipFormat.WriteState.Extra:
					if (!ReadHeaderBytes(buffer, ref offset, ref count))
						break;

					AdvanceHeaderState();
					break;

				case GzipFormat.WriteState.FileName:
				{
					int end = Array.IndexOf(buffer, (byte)0, offset, count);
					if (end < 0)
					{
						// With no terminator yet, the bytes are kept and the next SetInput resumes
						// the search.
						headerStream.Write(buffer, offset, count);
						return;
					}

					// For example, with headerStream at position 10 and input "ab\0" at offset 0:
					// end is 2, bytesNeeded is 3, Position becomes 13, and the name spans 13 - 1 -
					// 10 = 2 bytes.
					bytesNeeded = end + 1 - offset;
					ReadHeaderBytes(buffer, ref offset, ref count);
					FileName = GzipFormat.HeaderEncoding.GetString(headerStream.GetBuffer(), inputOffset, (int)headerStream.Position - 1 - inputOffset);
					AdvanceHeaderState();
					break;
				}

				case GzipFormat.WriteState.Comment:
				{
					int end = Array.IndexOf(buffer, (byte)0, offset, count);
					if (end < 0)
					{
						headerStream.Write(buffer, offset, count);
						return;
					}

					bytesNeeded = end + 1 - offset;
					ReadHeaderBytes(buffer, ref offset, ref count);
					Comment = GzipFormat.HeaderEncoding.GetString(headerStream.GetBuffer(), inputOffset, (int)headerStream.Position - 1 - inputOffset);
					AdvanceHeaderState();
					break;
				}

				case GzipFormat.WriteState.HeaderCrc:
				{
					if (!ReadHeaderBytes(buffer, ref offset, ref count))
						break;

					// The CRC covers every header byte before the two CRC bytes, and only its low
					// 16 bits are compared.
					int crcPosition = (int)headerStream.Position - 2;
					crc.HashCore2(headerStream.GetBuffer(), 0, crcPosition);
					short headerCrc = (short)crc.HashValue;
					if (BitConverter.ToInt16(headerStream.GetBuffer(), crcPosition) != headerCrc)
						throw new InvalidCompressedDataException(StringLookup.GetString(38520));

					// The reset keeps the content CRC from starting out of the header's.
					crc.Reset();
					state = GzipFormat.WriteState.Body;
					break;
				}

				case GzipFormat.WriteState.Body:
					// The slice is kept so Deflate can find what the inflater leaves unconsumed;
					// the rest of this input belongs to the inflater, so the loop stops.
					inputBuffer = buffer;
					inputOffset = offset;
					inputCount = count;
					inflater.SetInput(buffer, offset, count, options);
					status = inflater.State;
					return;

				case GzipFormat.WriteState.Trailer:
					// Deflate rewound headerStream and set bytesNeeded to 8; an incomplete trailer
					// waits for more input.
					if (!ReadHeaderBytes(buffer, ref offset, ref count))
						return;

					if (BitConverter.ToInt32(headerStream.GetBuffer(), 0) != (int)crc.HashValue)
						throw new InvalidCompressedDataException(StringLookup.GetString(38426));

					if (BitConverter.ToUInt32(headerStream.GetBuffer(), 4) != totalLength)
						throw new InvalidCompressedDataException(StringLookup.GetString(38406));

					// Bytes after the trailer become the new slice; EndStream returns their count
					// and TryReadFromStream feeds them back as the next member.
					status = CompressionState.Finished;
					inputBuffer = buffer;
					inputOffset = offset;
					inputCount = count;
					return;
			}
		}
	}
	
	public int Deflate(byte[] buffer, int offset, int count)
	{
		if (status != CompressionState.HasOutput)
			throw new InvalidOperationException("Cannot read from a flushed decoder.");

		if (buffer == null)
			throw new ArgumentNullException("buffer", StringLookup.GetString(36603));

		if (offset < 0)
			throw ExceptionFactory.ArgumentOutOfRange("offset", offset, "offset cannot be negative.");

		if (count < 0)
			throw ExceptionFactory.ArgumentOutOfRange("count", count, "count cannot be negative.");

		if ((offset + count) > buffer.Length)
			throw new System.ArgumentException("The sum of offset and count is greater than buffer length.");

		// The CRC and length are summed over the inflated output, matching what the compressor
		// summed over its input.
		int n = inflater.Deflate(buffer, offset, count);
		status = inflater.State;
		
		// checksum
		crc.HashCore2(buffer, offset, n);
		totalLength += (uint)n;
		
		if (status == CompressionState.Finished)
		{
			// check the lengths & checksums
			headerStream.Position = 0;
			bytesNeeded = 8;
			state = GzipFormat.WriteState.Trailer;
			// SetInput rejects any status except NeedsInput, so it is set before feeding the leftover
			// input.
			status = CompressionState.NeedsInput;
			
			// feed the input the inflater did not consume to the trailer parser
			int p = inflater.EndStream();
			// For example, a stored slice at offset 0 holding 100 bytes, with 12 left by the
			// inflater, feeds bytes 88 to 99: 8 become the trailer and 4 stay as input after it.
			// With fewer than 8 left, later SetInput calls complete the trailer.
			SetInput(inputBuffer, inputOffset+inputCount - p, p, default(ReadOptions));
		}
		return n;
	}
	
	public int EndStream()
	{
		if (status != CompressionState.Finished)
			throw new InvalidOperationException("Cannot close a closed decoder.");
		
		// The metadata is cleared here, so callers must read it before EndStream.
		FileName = null;
		ModificationTime = null;
		Comment = null;

		inputBuffer = null;
		headerStream.Close();
		headerStream = null;
		crc.Reset();
		totalLength = 0;
		bytesNeeded = 10;
		
		status = CompressionState.NeedsInput;
		state = GzipFormat.WriteState.Header;
		
		// Returns how many bytes followed the trailer in the last input.
		return inputCount;
	}
	
	
	public bool IsFinished
	{
		get
		{
			// Also true at a member boundary before any header byte is read.
			return ((status == CompressionState.Finished) || (state == GzipFormat.WriteState.Header));
		}
	}
	
	public bool TryReadFromStream(IO.Stream stream, byte[] buffer)
	{
		if (status == CompressionState.Finished) // trailer verified, continue with the input that follows it
		{
			// The leftover slice is captured first because EndStream drops inputBuffer.
			byte[] remaining = inputBuffer;
			int end = inputOffset + inputCount;
			int p = EndStream();
			SetInput(remaining, end - p, p, default(ReadOptions));
		}
		else if (state != GzipFormat.WriteState.Header)
		{
			throw new InvalidOperationException("CanProvideNewData does not indicate that there's a new data packet ready in the buffer");
		}

		// Reads until a header is fully parsed and body input has gone to the inflater; it returns
		// false if the stream ends first.
		while (state != GzipFormat.WriteState.Body)
		{
			int read = stream.Read(buffer, 0, buffer.Length);

			if (read <= 0)
				return false;

			SetInput(buffer, 0, read, default(ReadOptions)); // process data now in buffer
		}

		return true;
	}
}
