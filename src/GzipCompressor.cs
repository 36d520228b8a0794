/*
 * Produces a gzip stream around a DeflateCompressor. The caller feeds uncompressed input through
 * SetInput and drains output through Deflate, which emits the header built in outputBuffer, then
 * the deflated body, then an 8-byte trailer that reuses the same buffer. The header is built
 * lazily, on the first SetInput or WriteBufferTo, so FileName, ModificationTime and Comment can be
 * changed until then. SetInput keeps a running CRC32 and byte count of the uncompressed data for
 * the trailer. Once status reaches Finished, EndStream resets the instance so it can write another
 * member with the same name, time and comment.
 */
using System;
using System.IO;
using IO = System.IO;

internal class GzipCompressor: IStreamReader
{
	private readonly DeflateCompressor deflater;
	/// <summary>
	/// Tracks which part of the gzip output Deflate is emitting. It is kept apart from status,
	/// which is what callers see and which mostly mirrors the deflater.
	/// </summary>
	private GzipFormat.WriteState writeState;
	private CompressionState status;
	private uint totalLength;
	/// <summary>
	/// Holds the pending header or trailer bytes; outputOffset and outputLength mark the part not
	/// yet copied out. The trailer fits here because the buffer is never shorter than 12 bytes.
	/// </summary>
	private byte[] outputBuffer;
	private int outputOffset;
	private int outputLength;
	private string storedFileName;
	private System.Nullable<System.DateTime> storedModificationTime;
	private string storedComment;
	/// <summary>
	/// Set once the header is built; the metadata setters refuse changes after that, and EndStream
	/// clears it again.
	/// </summary>
	private bool headerWritten;

	/// <summary>
	/// Adds the FHCRC field. It is read only when the header is built, so it must be set before the
	/// first SetInput or WriteBufferTo.
	/// </summary>
	internal bool UseHeaderCrc {get; set;}
	
	/// <summary>
	/// Uses level 6, which the one-argument constructor passes on with a 49152-byte buffer and no
	/// name, time or comment.
	/// </summary>
	public GzipCompressor()
		: this(6)
	{
	}
	
	public GzipCompressor(int level)
		: this(level, 49152, null, null, null)
	{
	}
	
	/// <summary>
	/// Computes the header CRC16 first and then the content CRC32, which is why WriteHeader resets
	/// it after the header.
	/// </summary>
	private readonly Crc32Hash crc = new Crc32Hash();
	
	public GzipCompressor(int level, int bufferSize, string fileName, System.Nullable<System.DateTime> fileModificationTime, string comment)
	{
		// Applies the same checks as the property setters. Names and comments can't hold a NUL
		// because the header terminates them with one, and times can't precede the epoch because
		// MTIME counts unsigned seconds from it.
		if (fileName != null && fileName.IndexOf('\0') >= 0)
			throw new ArgumentException("fileName contains invalid characters.", "fileName");
		
		if (fileModificationTime != null && fileModificationTime.Value.ToUniversalTime() < GzipFormat.UnixEpoch)
			throw new ArgumentException("fileModificationTime is smaller than the minimum value supported by the Gzip format.", "fileModificationTime");
		
		if (comment != null && comment.IndexOf('\0') >= 0)
			throw new ArgumentException("comment contains invalid characters.", "comment");
		
		storedFileName = fileName;
		storedModificationTime = fileModificationTime;
		storedComment = comment;
		deflater = new DeflateCompressor(false, level, bufferSize, 9);
		status = CompressionState.NeedsInput;
		writeState = GzipFormat.WriteState.Header;
	}
	
    // Write the gzip header into the output buffer, clears the checksum.
	private void WriteHeader()
	{
		// Counts the 10 fixed bytes plus 2 reserved for the optional CRC16, so the buffer always
		// has room for the 8-byte trailer too.
		int headerLength = 12;
		
		byte[] fileNameBytes = null;
		if (storedFileName != null)
		{
			fileNameBytes = GzipFormat.HeaderEncoding.GetBytes(storedFileName);
			
			// header with the 1-byte zero terminator
			headerLength += fileNameBytes.Length + 1;
		}
		
		uint mtime = 0;
		if (storedModificationTime != null)
		{
			TimeSpan ts = storedModificationTime.Value.ToUniversalTime() - GzipFormat.UnixEpoch;
			// For example, a time 100 seconds after the epoch is stored below as bytes 100, 0, 0,
			// 0; without a time, MTIME stays 0.
			mtime = (uint)ts.TotalSeconds;
		}
		
		byte[] commentBytes = null;
		if (storedComment != null)
		{
			// normalize line endings to a bare '\n'
			string comment = storedComment.Replace("\r\n", "\n").Replace('\r', '\n');
			
			commentBytes = GzipFormat.HeaderEncoding.GetBytes(comment);
			
			// header with the 1-byte zero terminator
			headerLength += commentBytes.Length + 1;
		}
		
		// Every call finds outputBuffer null here, since it starts null and EndStream nulls it
		// again. The buffer is therefore fresh and zero-filled, and the NUL terminators of name
		// and comment, never written explicitly, rely on that.
		if (outputBuffer == null || outputBuffer.Length < headerLength)
			outputBuffer = new byte[headerLength];

		// http://www.gzip.org/
		outputBuffer[0] = 0x1f; // magic
		outputBuffer[1] = 0x8b; // magic

		outputBuffer[2] = 0x08; // CM: fixed as DEFLATE
		outputBuffer[3] = 0x00; // FLG: see below
		if (UseHeaderCrc) outputBuffer[3] |= 2; // bit1: includes CRC16 for the header at the end

		if (storedFileName != null) outputBuffer[3] |= 8;
		if (storedComment != null) outputBuffer[3] |= 16;

		outputBuffer[4] = (byte)(mtime); // MTIME
		outputBuffer[5] = (byte)(mtime >> 8);
		outputBuffer[6] = (byte)(mtime >> 16);
		outputBuffer[7] = (byte)(mtime >> 24);

		// XFL: http://www.gzip.org/zlib/rfc-gzip.html#header-trailer
		switch (deflater.CompressionLevel)
		{
		    case 0:
		    case 1:
				outputBuffer[8] = 4;
				break;
		    case 9:
				outputBuffer[8] = 2;
				break;
		    default:
				outputBuffer[8] = 3; // XFL: default
				break;
		}
		
		outputBuffer[9] = 255; // OS: 255 = unknown OS (default)

		int pos = 10;

		if (storedFileName != null)
		{
			Array.Copy(fileNameBytes, 0, outputBuffer, pos, fileNameBytes.Length);
			// For example, the name "a.txt" fills bytes 10 to 14 and its terminator byte 15, so
			// pos becomes 16, and headerLength was 12 + 6 = 18.
			pos += fileNameBytes.Length + 1; // +zero byte at the end
		}

		if (storedComment != null)
		{
			Array.Copy(commentBytes, 0, outputBuffer, pos, commentBytes.Length);
			pos += commentBytes.Length + 1; // +zero byte at the end
		}

		if (UseHeaderCrc)
		{
			// append the CRC16 of the header (the low 16 bits of its CRC32)
			crc.HashCore2(outputBuffer, 0, pos);
			outputBuffer[pos++] = (byte)crc.HashValue;
			outputBuffer[pos++] = (byte)(crc.HashValue >> 8);
		}

		// clear the contents CRC32
		crc.Reset();
		
		// outputOffset and outputLength now cover the whole header, which Deflate or WriteBufferTo
		// copies out.
		outputOffset = 0;
		outputLength = pos;
		
		headerWritten = true;
	}
	
    // Write the CRC32 and the total number of bytes into the output buffer.
	private void WriteTrailer()
	{
		// Runs only after the header has been fully copied out, so overwriting the start of
		// outputBuffer loses nothing. The CRC32 and the input size follow, low byte first.
		uint compressedCrc = (uint)crc.HashValue;
		
		outputBuffer[0] = (byte)(compressedCrc);
		outputBuffer[1] = (byte)(compressedCrc >> 8);
		outputBuffer[2] = (byte)(compressedCrc >> 16);
		outputBuffer[3] = (byte)(compressedCrc >> 24);
	
		outputBuffer[4] = (byte)(totalLength);
		outputBuffer[5] = (byte)(totalLength >> 8);
		outputBuffer[6] = (byte)(totalLength >> 16);
		outputBuffer[7] = (byte)(totalLength >> 24);
	
		outputOffset = 0;
		outputLength = 8;
	}
	
	/// <summary>
	/// Moves up to count pending bytes to the caller and advances both cursors. With 18 bytes
	/// pending and count 10, it copies 10, leaves 8 for the next call and sets count to 0.
	/// </summary>
	private int CopyFromBuffer(byte[] buffer, ref int offset, ref int count)
	{
		int readLength = outputLength;
		
		if (readLength > count)
			readLength = count;

		Array.Copy(outputBuffer, outputOffset, buffer, offset, readLength);
		
		outputOffset += readLength;
		outputLength -= readLength;

		offset += readLength;
		count -= readLength;
		
		return readLength;
	}
	
	public string FileName
	{
		get
		{
			return storedFileName;
		}
		
		set
		{
			// The header is encoded only once, so metadata can change only before that.
			if (headerWritten)
				throw new InvalidOperationException("fileName cannot be changed after the first buffer was fed into the compressor");
			
			if (value != null && value.IndexOf('\0') >= 0)
				throw new ArgumentException("fileName contains invalid characters.", "value");
			
			storedFileName = value;
		}
	}
	
	public System.Nullable<System.DateTime> ModificationTime
	{
		get
		{
			return storedModificationTime;
		}
		
		set
		{
			if (headerWritten)
				throw new InvalidOperationException("fileModificationTime cannot be changed after the first buffer was fed into the compressor");
			
			if (value != null && value.Value.ToUniversalTime() < GzipFormat.UnixEpoch)
				throw new ArgumentException("fileModificationTime is smaller than the minimum value supported by the Gzip format.", "value");
			
			storedModificationTime = value;
		}
	}
	
	public string Comment
	{
		get
		{
			return storedComment;
		}
		
		set
		{
			if (headerWritten)
				throw new InvalidOperationException("comment cannot be changed after the first buffer was fed into the compressor");
			
			if (value != null && value.IndexOf('\0') >= 0)
				throw new ArgumentException("comment contains invalid characters.", "value");
			
			storedComment = value;
		}
	}
	
	public CompressionState State
	{
		get
		{
			return status;
		}
	}
	
	public void SetInput(byte[] buffer, int offset, int count, ReadOptions options)
	{
		if (status != CompressionState.NeedsInput)
			throw new InvalidOperationException("Cannot write to a closed encoder.");

		if (buffer == null)
			throw new ArgumentNullException("buffer", StringLookup.GetString(36452));

		if (offset < 0)
			throw ExceptionFactory.ArgumentOutOfRange("offset", offset, "offset cannot be negative.");

		if (count < 0)
			throw ExceptionFactory.ArgumentOutOfRange("count", count, "count cannot be negative.");

		if ((offset + count) > buffer.Length)
			throw new ArgumentException("The sum of offset and count is greater than buffer length.");
		
		// Building the header here rather than in the constructor lets metadata set after
		// construction still go into it.
		if (!headerWritten)
			WriteHeader();
		
		// The CRC and size cover the uncompressed input, which is what the trailer records.
		totalLength += (uint)count;
		crc.HashCore2(buffer, offset, count);

		deflater.SetInput(buffer, offset, count, options);
		
		// status mirrors the deflater so that Deflate's HasOutput check follows it.
		status = deflater.State;
	}
	
	public int Deflate(byte[] buffer, int offset, int count)
	{
		if (status != CompressionState.HasOutput)
			throw new InvalidOperationException("Cannot read from a flushed encoder.");

		if (buffer == null)
			throw new ArgumentNullException("buffer", StringLookup.GetString(36603));

		if (offset < 0)
			throw ExceptionFactory.ArgumentOutOfRange("offset", offset, "offset cannot be negative.");

		if (count < 0)
			throw ExceptionFactory.ArgumentOutOfRange("count", count, "count cannot be negative.");

		if ((offset + count) > buffer.Length)
			throw new ArgumentException("The sum of offset and count is greater than buffer length.");

		int n = 0;
		
		// One call can pass through several parts, the rest of the header, then body bytes, then
		// trailer bytes, all sharing one output range.
		while (count > 0)
		{
			switch (writeState)
			{
				case GzipFormat.WriteState.Header:
					n += CopyFromBuffer(buffer, ref offset, ref count);
					// Once the header is drained, the same call moves on to the body with whatever
					// count is left.
					if (outputLength == 0) writeState = GzipFormat.WriteState.Body;
					break;
					
				case GzipFormat.WriteState.Body:
					int n1 = deflater.Deflate(buffer, offset, count);
					n += n1;
					// On finishing, the trailer is prepared and the loop goes on to copy it if
					// room remains. If count is already 0, the loop ends with status unchanged and
					// the next call starts with the trailer.
					if (deflater.State == CompressionState.Finished)
					{
						offset += n1;
						count -= n1;
						WriteTrailer();
						writeState = GzipFormat.WriteState.Trailer;
						continue;
					}
					else
					{
						// Otherwise status takes the deflater's state and the call returns early,
						// even if some of count is left.
						status = deflater.State;
						return n;
					}

				case GzipFormat.WriteState.Trailer:
					n += CopyFromBuffer(buffer, ref offset, ref count);
					// Finished is set only when all 8 trailer bytes are out; a partial copy leaves
					// status as it was for another call.
					if (outputLength == 0)
						status = CompressionState.Finished;
					return n;
			}
		}

		return n;
	}
	
	public int EndStream()
	{
		if (status != CompressionState.Finished)
			throw new InvalidOperationException("Cannot close a closed encoder.");
		
		// Dropping the buffer makes the next WriteHeader allocate a zero-filled one. The stored
		// metadata and UseHeaderCrc are kept for the next member.
		outputBuffer = null;

		crc.Reset();

		totalLength = 0;
		writeState = GzipFormat.WriteState.Header;
		status = CompressionState.NeedsInput;
		
		headerWritten = false;
		
		return deflater.EndStream();
	}
	
	public void WriteBufferTo(IO.Stream stream)
	{
		// Allowed only before body output starts. It writes the header, or whatever part Deflate
		// has not copied yet, straight to the stream and then skips Deflate's header step.
		if (writeState != GzipFormat.WriteState.Header)
			throw new InvalidOperationException("Cannot save a closed encoder.");
		
		if (!headerWritten)
			WriteHeader();
		
		stream.Write(outputBuffer, outputOffset, outputLength);
		outputLength = 0;
		
		writeState = GzipFormat.WriteState.Body;
	}
}
