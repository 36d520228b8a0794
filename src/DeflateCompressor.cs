/*
 * Produces a raw Deflate stream, or Deflate64 when enabled, as a resumable state machine driven by
 * three calls. SetInput takes bytes with flush, partial-flush or finish options, Deflate fills a
 * caller buffer and may be called many times, and EndStream resets once the stream is finished.
 * Input smaller than the buffer size is copied into an internal buffer until more arrives or a
 * flush is requested. PrepareBlock runs the match finder and picks a stored, fixed or dynamic
 * block by estimated bit cost. Deflate then walks the header, tree and symbol states, so output
 * can stop at any byte and resume on the next call.
 */
using System;

internal class DeflateCompressor : IStreamReader {
	/// <summary>
	/// Can only be changed before the first SetInput or after ResetState, and is pushed into an
	/// existing match finder so both stay in step.
	/// </summary>
	public int CompressionLevel {
		get {
			return this.level;
		}
		set {
			if (!this.configurable)
				throw new System.InvalidOperationException(StringLookup.GetString(36308));
			if (value < 0)
				throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(8210));
			if (value > MaxLevel)
				throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(8210));
			this.level = value;
			if (this.matchFinder != null)
				this.matchFinder.Level = value;
		}
	}

	/// <summary>
	/// Locked by the same configurable flag as CompressionLevel. It also decides the match finder's
	/// construction arguments and the 16 extra bits written for length code 285.
	/// </summary>
	public bool Deflate64 {
		get {
			return this.deflate64;
		}
		set {
			if (!this.configurable)
				throw new System.InvalidOperationException(StringLookup.GetString(36320));
			this.deflate64 = value;
			if (this.matchFinder != null)
				this.matchFinder.Deflate64 = value;
		}
	}

	/// <summary>
	/// Tells the caller which call is valid next: SetInput on NeedsInput, Deflate on HasOutput,
	/// EndStream on Finished.
	/// </summary>
	public CompressionState State {
		get {
			return this.status;
		}
	}

	/// <summary>
	/// Accepts more input. The caller must keep calling Deflate while State is HasOutput before
	/// offering input again.
	/// </summary>
	public void SetInput(byte[] data, int offset, int count, ReadOptions options) {
		if (this.status != CompressionState.NeedsInput)
			throw new System.InvalidOperationException(StringLookup.GetString(36271));
		if (data == null)
			throw new System.ArgumentNullException(StringLookup.GetString(29800), StringLookup.GetString(36452));
		if (offset < 0)
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(7007), offset, StringLookup.GetString(36093));
		if (count < 0)
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(35954), count, StringLookup.GetString(36073));
		if (offset + count > data.Length)
			throw new System.ArgumentException(StringLookup.GetString(35990));
		// The buffer and match finder are created on first use, and again after ResetState has
		// dropped them.
		if (this.buffer == null) {
			this.buffer = new byte[this.bufferSize];
			this.matchFinder = new MatchFinder(this.deflate64, 15, this.deflate64 ? 16 : 15, this.level);
		}

		// pending counts every byte not yet placed in a block, in the buffer plus this call's
		// data. For example, 1000 buffered plus 500 new gives 1500.
		this.pending = this.bufferCount + count;
		this.partialFlush = (options & ReadOptions.PartialFlush) == ReadOptions.PartialFlush;
		this.flush = (options & ReadOptions.Flush) == ReadOptions.Flush;
		this.finish = (options & ReadOptions.Finish) == ReadOptions.Finish;
		// Without Flush, and below bufferSize in total, the bytes are copied and State stays
		// NeedsInput. With 1500 of 49152 no output is produced yet.
		if (!this.flush && this.pending < this.bufferSize) {
			System.Array.Copy(data, offset, this.buffer, this.bufferCount, count);
			this.bufferCount += count;
		} else {
			// Here only the array reference is kept. Deflate reads from it and EndBlock copies any
			// leftover into the buffer, so the caller's bytes must stay unchanged until State
			// returns to NeedsInput.
			this.input = data;
			this.inputOffset = offset;
			this.inputCount = count;
			this.blockState = FileAccess2.StartBlock;
			this.status = CompressionState.HasOutput;
		}
		// From now on CompressionLevel and Deflate64 throw until ResetState.
		this.configurable = false;
	}

	/// <summary>
	/// Fills data[offset..offset+count) and returns how many whole bytes were written. The
	/// resulting State tells whether more output, new input or EndStream comes next.
	/// </summary>
	public int Deflate(byte[] data, int offset, int count) {
		if (this.status != CompressionState.HasOutput)
			throw new System.InvalidOperationException(StringLookup.GetString(36359));
		if (data == null)
			throw new System.ArgumentNullException(StringLookup.GetString(9072), StringLookup.GetString(36603));
		if (offset < 0)
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(7007), offset, StringLookup.GetString(36093));
		if (count < 0)
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(35954), count, StringLookup.GetString(36073));
		if (offset + count > data.Length)
			throw new System.ArgumentException(StringLookup.GetString(35990));
		// The bit writer needs outputCount > 0 before every write, so each state below checks or
		// relies on the loop condition.
		this.output = data;
		this.outputOffset = offset;
		this.outputCount = count;
		this.written = 0;
		this.status = CompressionState.Running;

		// Bits left over from the previous call go first. pendingBitCount is cleared before
		// writing so that a fresh overflow can record its own leftover.
		if (this.pendingBitCount > 0 && this.outputCount > 0) {
			int bitCount = this.pendingBitCount;
			this.pendingBitCount = 0;
			this.WriteBits(this.pendingBits, bitCount);
		}
		// Each pass advances one state. Running out of output leaves blockState as it is, so the
		// next call resumes at the same step.
		while (this.outputCount > 0) {
			switch (this.blockState) {
			case FileAccess2.StartBlock: {
				// blockNumber starts at -1, so the first block is logged as 0.
				this.blockNumber++;
				LoggerExtensions.LogFormat(this.log, Rebex.LogLevel.Verbose, StringLookup.GetString(36509), StringLookup.GetString(36501), new object[] { this.blockNumber });
				this.PrepareBlock();
				this.blockState = FileAccess2.FinalBit;
				break;
			}
			case FileAccess2.FinalBit: {
				this.WriteBits(this.finalBlock ? 1 : 0, 1);
				LoggerExtensions.LogFormat(this.log, Rebex.LogLevel.Verbose, StringLookup.GetString(36509), StringLookup.GetString(36480), new object[] { this.blockNumber, this.finalBlock });
				this.blockState = FileAccess2.BlockType;
				break;
			}
			case FileAccess2.BlockType: {
				this.WriteBits((int)this.blockType, 2);
				switch (this.blockType) {
				case DeflateBlockType.Stored:
					LoggerExtensions.LogFormat(this.log, Rebex.LogLevel.Verbose, StringLookup.GetString(36509), StringLookup.GetString(36702), new object[] { this.blockNumber });
					this.blockState = FileAccess2.StoredLength;
					break;
				case DeflateBlockType.Fixed:
					LoggerExtensions.LogFormat(this.log, Rebex.LogLevel.Verbose, StringLookup.GetString(36509), StringLookup.GetString(36731), new object[] { this.blockNumber });
					this.blockState = FileAccess2.BlockData;
					break;
				case DeflateBlockType.Dynamic:
					LoggerExtensions.LogFormat(this.log, Rebex.LogLevel.Verbose, StringLookup.GetString(36509), StringLookup.GetString(36628), new object[] { this.blockNumber });
					this.blockState = FileAccess2.TreeHeader;
					break;
				default:
					throw new System.InvalidOperationException(StringLookup.GetString(36651));
				}
				break;
			}
			// Stored data must start on a byte boundary, so a partly filled byte is closed by
			// moving to the next byte.
			case FileAccess2.StoredLength: {
				if (this.bitPosition != 0) {
					this.bitPosition = 0;
					this.outputOffset++;
					this.outputCount -= 1;
					this.written += 1;
				}
				// If aligning used the last output byte, the loop ends. bitPosition is now 0, so
				// the next call writes LEN without aligning again.
				if (this.outputCount <= 0)
					continue;
				this.WriteBits(this.storedLength, 16);
				this.blockState = FileAccess2.StoredLengthComplement;
				break;
			}
			case FileAccess2.StoredLengthComplement: {
				this.WriteBits(this.storedLengthComplement, 16);
				this.blockState = FileAccess2.BlockData;
				break;
			}
			case FileAccess2.TreeHeader: {
				this.WriteDynamicHeader();
				break;
			}
			// The data writers set status to HasOutput when output is full, or let EndBlock set
			// NeedsInput or Finished. Any of these ends the call immediately.
			case FileAccess2.BlockData: {
				switch (this.blockType) {
				case DeflateBlockType.Stored:
					this.WriteStoredData();
					break;
				case DeflateBlockType.Fixed:
				case DeflateBlockType.Dynamic:
					this.WriteCompressedData();
					break;
				default:
					throw new System.InvalidOperationException(StringLookup.GetString(36651));
				}
				if (this.status != CompressionState.Running)
					return this.written;
				break;
			}
			default:
				throw new System.InvalidOperationException(StringLookup.GetString(36815));
			}
		}
		// The loop ended only because output ran out inside a header state.
		this.status = CompressionState.HasOutput;
		return this.written;
	}

	/// <summary>
	/// Valid only after the final block was written. It resets everything so the instance can
	/// compress a new stream with the same settings.
	/// </summary>
	public int EndStream() {
		if (this.status != CompressionState.Finished)
			throw new System.InvalidOperationException(StringLookup.GetString(36859));
		this.ResetState();
		return 0;
	}

	/// <summary>
	/// Drops the buffers, tables and match finder so they are rebuilt on the next SetInput. Level,
	/// Deflate64, bufferSize and the log are kept.
	/// </summary>
	public void ResetState() {
		this.buffer = (this.input = (this.output = null));

		this.symbols = (this.literalFrequencies = (this.distanceFrequencies = null));
		this.treeHeader = null;
		this.literalLengths = (this.literalCodes = (this.distanceLengths = (this.distanceCodes = null)));
		this.matchFinder = null;
		this.bufferOffset = (this.bufferCount = (this.inputOffset = (this.inputCount = 0)));
		this.pendingBits = (this.pendingBitCount = (this.bitPosition = 0));
		this.symbolIndex = (this.symbolCount = (this.treeHeaderIndex = (this.pending = 0)));
		this.matchState = DeflateCompressor.MatchState.Literal;
		this.status = CompressionState.NeedsInput;
		this.blockNumber = -1;
		this.configurable = true;
	}

	/// <summary>
	/// Appends the low bitCount bits of value, least significant first, at bitPosition within
	/// output[outputOffset]. For example, with bitPosition 5 and 7 bits, the low 3 bits fill the
	/// current byte, and bitPosition becomes 12, then 4, after the high 4 bits start the next byte.
	/// </summary>
	private void WriteBits(int value, int bitCount) {
		// At position 0 the byte is overwritten rather than ORed, so stale bytes in the caller's
		// buffer never leak in.
		if (this.bitPosition == 0)
			this.output[this.outputOffset] = (byte)value;
		else
			this.output[this.outputOffset] = (byte)(this.output[this.outputOffset] | (byte)(value << this.bitPosition));

		this.bitPosition = this.bitPosition + bitCount;
		// The loop runs while more than a full byte is covered. Exactly 8 is handled after the
		// loop so the byte is closed without touching the byte beyond it.
		while (this.bitPosition > 8) { 
			this.bitPosition -= 8;
			this.outputOffset++;
			this.outputCount -= 1;
			this.written += 1;
			// When the caller's buffer fills mid-value, the unwritten high bits go to pendingBits
			// and Deflate writes them first on the next call.
			if (this.outputCount == 0) {
				this.pendingBits = value >> bitCount - this.bitPosition;
				this.pendingBitCount = this.bitPosition;
				this.bitPosition = 0;
				return;
			}
			this.output[this.outputOffset] = (byte)(value >> bitCount - this.bitPosition);
		}
		if (this.bitPosition != 8) {
			return;
		}
		this.bitPosition = 0;
		this.outputOffset++;
		this.outputCount -= 1;
		this.written += 1;
	}

	/// <summary>
	/// Decides the size and type of the next block. For compressed blocks it also consumes the
	/// input here, because the match finder has already turned those bytes into symbols.
	/// </summary>
	private void PrepareBlock() {
		int extraBits = 0;
		int compressedBits = 0;
		int storedBits = 0;
		this.finalBlock = false;
		// A block never exceeds bufferSize. inputPart is the share taken from the caller's array
		// after the buffered bytes.
		this.blockSize = System.Math.Min(this.pending, this.bufferSize);
		int inputPart = this.blockSize - this.bufferCount;
		// Level 0, or a partial flush with nothing pending, skips matching and falls through to a
		// stored block. With nothing pending that block is empty.
		if (this.level != 0 && (!this.partialFlush || this.pending != 0)) {
			this.symbolIndex = (this.symbolCount = 0);
			this.blockType = DeflateBlockType.Fixed;
			if (this.blockSize > 0) {
				if (this.symbols == null) {
					// The array is sized for four entries per three input bytes plus a margin.
					// Each match takes four entries.
					this.symbols = new int[this.bufferSize * 4 / 3 + 4];
					this.literalFrequencies = new int[286];
					this.distanceFrequencies = new int[32];
				} else {
					System.Array.Clear(this.literalFrequencies, 0, this.literalFrequencies.Length);
					System.Array.Clear(this.distanceFrequencies, 0, this.distanceFrequencies.Length);
				}
				// Buffered bytes are older, so they are matched first. The second call adds its
				// return to symbolCount, so the return is the number of entries appended.
				if (this.bufferCount > 0)
					this.symbolCount = this.matchFinder.FindMatches(this.buffer, this.bufferOffset, this.bufferCount, this.symbols, this.symbolCount, this.literalFrequencies, this.distanceFrequencies, ref extraBits);
				if (inputPart > 0)
					this.symbolCount += this.matchFinder.FindMatches(this.input, this.inputOffset, inputPart, this.symbols, this.symbolCount, this.literalFrequencies, this.distanceFrequencies, ref extraBits);
				// Blocks of 64 bytes or fewer skip the cost comparison and always use fixed codes.
				if (this.blockSize > 64) {
					if (this.literalLengths == null) {
						this.literalLengths = new int[286];
						this.literalCodes = new int[286];
						this.distanceLengths = new int[32];
						this.distanceCodes = new int[32];
					} else {
						System.Array.Clear(this.literalLengths, 0, this.literalLengths.Length);
						System.Array.Clear(this.literalCodes, 0, this.literalCodes.Length);
						System.Array.Clear(this.distanceLengths, 0, this.distanceLengths.Length);
						System.Array.Clear(this.distanceCodes, 0, this.distanceCodes.Length);
					}
					// Symbol 256 ends every compressed block. It gets a nonzero frequency so the
					// dynamic tables always give it a code.
					this.literalFrequencies[256] = 1;
					int literalCount = HuffmanTables.BuildCodes(this.literalFrequencies, this.literalLengths, this.literalCodes, MaxCodeLength);
					int distanceCount = HuffmanTables.BuildCodes(this.distanceFrequencies, this.distanceLengths, this.distanceCodes, MaxCodeLength);
					// The stored cost is (blockSize + 5) * 8 bits, because + binds tighter than
					// <<. For 1000 bytes that is 8040 bits.
					storedBits = this.blockSize + 5 << 3;
					compressedBits = extraBits + DeflateCompressor.SumBitLengths(this.literalFrequencies, HuffmanTables.FixedLiteralLengths) + DeflateCompressor.SumBitLengths(this.distanceFrequencies, HuffmanTables.FixedDistanceLengths);
					int dynamicBits = extraBits + DeflateCompressor.SumBitLengths(this.literalFrequencies, this.literalLengths) + DeflateCompressor.SumBitLengths(this.distanceFrequencies, this.distanceLengths);
					// The tree header is built only when dynamic codes beat fixed ones by more
					// than 512 bits before the header is counted. Dynamic is chosen only if they
					// still win by 256 bits after its size is added.
					if (dynamicBits < compressedBits - DynamicHeaderMargin) {
						if (this.treeHeader == null) {
							this.treeHeader = new byte[TreeHeaderSize];
						} else {
							System.Array.Clear(this.treeHeader, 0, this.treeHeader.Length);
						}
						HuffmanTables.BuildTreeHeader(this.treeHeader, out this.treeHeaderBytes, out this.treeHeaderBits, this.literalLengths, literalCount, this.distanceLengths, distanceCount);
						dynamicBits += (this.treeHeaderBytes << 3) + this.treeHeaderBits;
						if (dynamicBits < compressedBits - DynamicGainMargin) {
							this.blockType = DeflateBlockType.Dynamic;
							compressedBits = dynamicBits;
						}
					}
				}
			}
			// The compressed block is kept unless it saves fewer than 256 bits over storing. The
			// consumed bytes are then removed from the buffer or the caller's array.
			if (this.blockSize <= 64 || compressedBits < storedBits - 256) {
				if (this.bufferCount > this.blockSize) {
					this.bufferCount -= this.blockSize;
					this.bufferOffset += this.blockSize;
				} else {
					this.inputOffset += inputPart;
					this.inputCount -= inputPart;
					this.bufferOffset = (this.bufferCount = 0);
				}
				this.pending -= this.blockSize;
				// The block is final only when it uses up the last pending byte and Finish was
				// requested.
				if (this.pending == 0 && this.finish) {
					this.finalBlock = true;
				}
				return;
			}
		}
		// Stored blocks do not consume input here. WriteStoredData advances the offsets and
		// pending as it copies.
		this.blockType = DeflateBlockType.Stored;
		// LEN is a 16-bit field, so a larger block is split over several stored blocks.
		this.blockSize = System.Math.Min(this.blockSize, 65535);
		this.storedLength = this.blockSize;
		// NLEN is the one's complement. Only its low 16 bits are written.
		this.storedLengthComplement = ~this.storedLength;
		if (this.pending == this.blockSize && this.finish) {
			this.finalBlock = true;
		}
	}

	/// <summary>
	/// Returns the Huffman-coded size in bits, sum of frequency times code length. Extra bits are
	/// counted separately in extraBits.
	/// </summary>
	private static int SumBitLengths(int[] frequencies, int[] lengths) {
		int totalBits = 0;
		for (int i = 0; i < frequencies.Length; i++) {
			totalBits += frequencies[i] * lengths[i];
		}
		return totalBits;
	}

	/// <summary>
	/// Writes treeHeaderBytes whole bytes and then a last byte holding treeHeaderBits bits.
	/// treeHeaderIndex survives across calls, so the header can be split over several output
	/// buffers.
	/// </summary>
	private void WriteDynamicHeader() {
		while (this.outputCount > 0) {
			if (this.treeHeaderIndex < this.treeHeaderBytes) {
				this.WriteBits(this.treeHeader[this.treeHeaderIndex], 8);
				this.treeHeaderIndex++;
				continue;
			}
			if (this.treeHeaderIndex == this.treeHeaderBytes && this.treeHeaderBits > 0) {
				this.WriteBits(this.treeHeader[this.treeHeaderIndex], this.treeHeaderBits);
				this.treeHeaderIndex++;
				continue;
			}
			// The index is reset for the next dynamic block before moving on to the symbol data.
			this.treeHeaderIndex = 0;
			this.blockState = FileAccess2.BlockData;
			return;
		}
	}

	/// <summary>
	/// Copies up to storedLength raw bytes, bounded by the free output. The buffer is drained
	/// before the caller's array, to keep input order.
	/// </summary>
	private void WriteStoredData() {
		int remaining = System.Math.Min(this.storedLength, this.outputCount);
		int copied = 0;
		if (this.bufferCount > 0) {
			copied = this.CopyToOutput(this.buffer, ref this.bufferOffset, ref this.bufferCount, remaining);
			remaining -= copied;
		}
		if (remaining > 0) {
			copied += this.CopyToOutput(this.input, ref this.inputOffset, ref this.inputCount, remaining);
		}
		this.storedLength -= copied;
		this.pending -= copied;
		this.written += copied;
		// While bytes of the block remain, output is full, so the caller must call Deflate again.
		if (this.storedLength == 0) {
			this.EndBlock();
			return;
		}
		this.status = CompressionState.HasOutput;
	}

	/// <summary>
	/// Copies min(count, length) bytes and advances the source and the output. It does not touch
	/// written, so callers add the return themselves.
	/// </summary>
	private int CopyToOutput(byte[] source, ref int offset, ref int count, int length) {
		if (count > length) {
			System.Array.Copy(source, offset, this.output, this.outputOffset, length);
			offset += length;
			count -= length;
		} else {
			// When the source is drained, its offset and count both go back to 0.
			length = count;
			System.Array.Copy(source, offset, this.output, this.outputOffset, length);
			offset = 0;
			count = 0;
		}
		this.outputOffset += length;
		this.outputCount -= length;
		return length;
	}

	/// <summary>
	/// Emits symbols as a resumable sequence. A literal or length code is one entry. A length code
	/// above 256 is followed by three more: length extra value, distance code, and distance extra
	/// value. Each entry is consumed even when its extra-bit width is zero.
	/// </summary>
	private void WriteCompressedData() {
		while (this.outputCount > 0) {
			switch (this.matchState) {
			case DeflateCompressor.MatchState.Literal: {
				// After the last symbol the end-of-block code is written and symbolIndex++ moves
				// past symbolCount. The next pass, possibly in a later call, sees the overshoot
				// and calls EndBlock.
				if (this.symbolIndex >= this.symbolCount) {
					if (this.symbolIndex != this.symbolCount) {
						this.EndBlock();
						return;
					}
					if (this.blockType == DeflateBlockType.Fixed) {
						this.WriteBits(HuffmanTables.FixedLiteralCodes[256], HuffmanTables.FixedLiteralLengths[256]);
					} else {
						this.WriteBits(this.literalCodes[256], this.literalLengths[256]);
					}
					break;
				}
				this.symbol = this.symbols[this.symbolIndex];
				if (this.blockType == DeflateBlockType.Fixed) {
					this.WriteBits(HuffmanTables.FixedLiteralCodes[this.symbol], HuffmanTables.FixedLiteralLengths[this.symbol]);
				} else {
					this.WriteBits(this.literalCodes[this.symbol], this.literalLengths[this.symbol]);
				}
				// Codes 0 to 255 are literals and 256 is handled above, so only values above 256
				// start a match.
				if (this.symbol > 256) {
					this.matchState = DeflateCompressor.MatchState.LengthBits;
				}
				break;
			}
			case DeflateCompressor.MatchState.LengthBits: {
				// In Deflate64, code 285 carries 16 extra bits. Other length codes use
				// MatchFinder.LengthExtraBits, indexed from 257.
				int extraBits = (this.deflate64 && this.symbol == 285) ? 16 : MatchFinder.LengthExtraBits[this.symbol - 257];
				if (extraBits > 0) {
					this.WriteBits(this.symbols[this.symbolIndex], extraBits);
				}
				this.matchState = DeflateCompressor.MatchState.DistanceCode;
				break;
			}
			case DeflateCompressor.MatchState.DistanceCode: {
				this.symbol = this.symbols[this.symbolIndex];
				if (this.blockType == DeflateBlockType.Fixed) {
					this.WriteBits(HuffmanTables.FixedDistanceCodes[this.symbol], HuffmanTables.FixedDistanceLengths[this.symbol]);
				} else {
					this.WriteBits(this.distanceCodes[this.symbol], this.distanceLengths[this.symbol]);
				}
				this.matchState = DeflateCompressor.MatchState.DistanceBits;
				break;
			}
			case DeflateCompressor.MatchState.DistanceBits: {
				// The distance code read in the previous state selects the width of the extra
				// bits.
				int extraBits = MatchFinder.DistanceExtraBits[this.symbol];
				if (extraBits > 0) {
					this.WriteBits(this.symbols[this.symbolIndex], extraBits);
				}
				this.matchState = DeflateCompressor.MatchState.Literal;
				break;
			}
			}
			// Each state consumes exactly one entry, so matchState and symbolIndex together mark
			// the resume point.
			this.symbolIndex++;
		}
		this.status = CompressionState.HasOutput;
	}

	/// <summary>
	/// Chooses what follows a finished block: another block, a request for more input, or the end
	/// of the stream. It also deals with a partly filled last byte.
	/// </summary>
	private void EndBlock() {
		// Everything pending has been written.
		if (this.pending == 0) {
			if (this.finish) {
				this.status = CompressionState.Finished;
				// With Finish, the partial last byte is padded with zero bits and counted as
				// written.
				if (this.bitPosition > 0) {
					this.bitPosition = 0;
					this.outputOffset++;
					this.outputCount -= 1;
					this.written += 1;
				}
				return;
			}
			if (this.partialFlush) {
				// A partial flush must end byte-aligned. If EmptyBlockCode's 10 bits would not
				// land on a boundary, an empty stored block is started instead, and it aligns
				// itself. At bitPosition 6 they do, because 6 + 10 = 16.
				if (this.bitPosition != 0 && (EmptyBlockBits + this.bitPosition) % 8 != 0) {
					this.blockState = FileAccess2.StartBlock;
					return;
				}
				if (this.bitPosition > 0) {
					this.WriteBits(EmptyBlockCode, EmptyBlockBits);
				}
				// Bits that overflowed the output still have to be delivered, so State remains
				// HasOutput.
				if (this.pendingBitCount > 0) {
					this.status = CompressionState.HasOutput;
					return;
				}
				this.status = CompressionState.NeedsInput;
				return;
			}
			this.status = CompressionState.NeedsInput;
			if (this.bitPosition <= 0) {
				return;
			}
			// With Flush, EmptyBlockCode completes the current byte and its remaining bits become
			// pendingBits. At bitPosition 3, 5 bits are written now and 5 are carried over.
			if (this.flush) {
				int bitsToByteEnd = 8 - this.bitPosition;
				this.WriteBits(EmptyBlockCode, bitsToByteEnd);
				this.pendingBits = EmptyBlockCode >> bitsToByteEnd;
				this.pendingBitCount = EmptyBlockBits - bitsToByteEnd;
			} else {
				// Otherwise the partial byte is not counted as written. Its bits are carried over
				// and rewritten at the start of the next output buffer.
				this.pendingBits = this.output[this.outputOffset];
				this.pendingBitCount = this.bitPosition;
				this.bitPosition = 0;
			}
			return;
		}

		// Data is still pending. Another block follows when flushing or when a full buffer's worth
		// remains.
		if (this.flush || this.pending >= this.bufferSize) {
			this.blockState = FileAccess2.StartBlock;
			return;
		}
		// Too little remains for a full block, so the leftover moves into the buffer and the
		// caller's array is no longer needed.
		this.status = CompressionState.NeedsInput;
		if (this.bitPosition > 0) {
			this.pendingBits = this.output[this.outputOffset];
			this.pendingBitCount = this.bitPosition;
			this.bitPosition = 0;
		}
		// The unconsumed buffer tail is shifted to the front before the input remainder is
		// appended. bufferCount then equals pending.
		if (this.bufferCount > 0) {
			System.Array.Copy(this.buffer, this.bufferOffset, this.buffer, 0, this.bufferCount);
			this.bufferOffset = 0;
			System.Array.Copy(this.input, this.inputOffset, this.buffer, this.bufferCount, this.inputCount);
		} else {
			System.Array.Copy(this.input, this.inputOffset, this.buffer, 0, this.inputCount);
		}
		this.inputCount = 0;
		this.bufferCount = this.pending;
	}

	public const int DefaultLevel = 6;

	public const int MaxLevel = 9;

	/// <summary>
	/// Default size of the internal buffer and upper bound for one block, 48 KiB. The constructor
	/// accepts 4096 to 65535.
	/// </summary>
	public const int DefaultBufferSize = 49152;

	private const int MaxCodeLength = 15;

	private const int MinCompressedBlockSize = 64;

	/// <summary>
	/// Minimum saving, in bits, that dynamic codes must show over fixed ones before the tree header
	/// is built.
	/// </summary>
	private const int DynamicHeaderMargin = 512;

	/// <summary>
	/// Saving in bits that dynamic codes must keep after the tree header is counted.
	/// </summary>
	private const int DynamicGainMargin = 256;

	private const int TreeHeaderSize = 256;

	/// <summary>
	/// Written with EmptyBlockBits bits by EndBlock to pad a flush to a byte boundary.
	/// </summary>
	private const int EmptyBlockCode = 2;

	private const int EmptyBlockBits = 10;

	/// <summary>
	/// Holds input carried between SetInput calls. It is always shorter than bufferSize when State
	/// is NeedsInput.
	/// </summary>
	private byte[] buffer;

	private int bufferOffset;

	private int bufferCount;

	/// <summary>
	/// The caller's array from the last SetInput, read in place after the buffered bytes.
	/// </summary>
	private byte[] input;

	private int inputOffset;

	private int inputCount;

	private byte[] output;

	private int outputOffset;

	private int outputCount;

	/// <summary>
	/// Whole output bytes produced by the current Deflate call. This is its return value.
	/// </summary>
	private int written;

	/// <summary>
	/// Bits that did not fit in the last output buffer, with their count in pendingBitCount. They
	/// are written first by the next Deflate call.
	/// </summary>
	private int pendingBits;

	/// <summary>
	/// Number of bits already used in output[outputOffset], from 0 to 7 between writes.
	/// </summary>
	private int bitPosition;

	private int pendingBitCount;

	private CompressionState status = CompressionState.NeedsInput;

	/// <summary>
	/// Flat list of symbol entries for the current block, filled by the match finder and read by
	/// WriteCompressedData.
	/// </summary>
	private int[] symbols;

	private int[] literalFrequencies;

	private int[] distanceFrequencies;

	private int symbolIndex;

	private int symbolCount;

	/// <summary>
	/// The dynamic-block header: treeHeaderBytes full bytes followed by treeHeaderBits bits.
	/// </summary>
	private byte[] treeHeader;

	private int treeHeaderBytes;

	private int treeHeaderBits;

	private int bufferSize;

	private int blockSize;

	/// <summary>
	/// Bytes accepted but not yet placed in a block, buffered plus unread input.
	/// </summary>
	private int pending;

	private bool flush;

	private bool partialFlush;

	private bool finish;

	private bool finalBlock;

	private FileAccess2 blockState;

	private DeflateBlockType blockType;

	private int[] literalLengths;

	private int[] literalCodes;

	private int[] distanceLengths;

	private int[] distanceCodes;

	private MatchFinder matchFinder;

	private int level;

	private bool deflate64;

	private bool configurable;

	/// <summary>
	/// Counts blocks for logging only. It starts at -1 so the first block is numbered 0.
	/// </summary>
	private int blockNumber = -1;

	private readonly ILogSink log;

	/// <summary>
	/// Raw bytes of the current stored block still to copy. It falls to 0 as WriteStoredData
	/// progresses.
	/// </summary>
	private int storedLength;

	private int storedLengthComplement;

	private int treeHeaderIndex;

	private int symbol;

	/// <summary>
	/// Position inside a match sequence, kept across Deflate calls.
	/// </summary>
	private DeflateCompressor.MatchState matchState;

	public DeflateCompressor() : this(false, DefaultLevel, DefaultBufferSize, MaxLevel) {
	}

	public DeflateCompressor(int level) : this(false, level, DefaultBufferSize, MaxLevel) {
	}

	public DeflateCompressor(bool deflate64, int level, int bufferSize, int maxLevel) : this(deflate64, level, bufferSize, maxLevel, null) {
	}

	/// <summary>
	/// Validates its arguments only. Buffers and the match finder are allocated lazily by SetInput.
	/// </summary>
	public DeflateCompressor(bool deflate64, int level, int bufferSize, int maxLevel, ILogSink log) {
		if (bufferSize < 4096 || bufferSize > 65535)
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(36184), bufferSize, StringLookup.GetString(36174));
		// The level is bounded by the maxLevel argument. The shorter constructors pass MaxLevel.
		if (level < 0 || level > maxLevel)
			throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(36119), level, StringLookup.GetString(36102) + MaxLevel + StringLookup.GetString(18389));
		
		this.level = level;
		this.bufferSize = bufferSize;
		this.deflate64 = deflate64;
		this.log = (log ?? ScopedLogWriter.Default);
		this.configurable = true;
	}

	/// <summary>
	/// Steps of one symbol sequence in WriteCompressedData. A literal uses only Literal, while a
	/// match goes through all four steps in order.
	/// </summary>
	private enum MatchState {
		Literal,
		LengthBits,
		DistanceCode,
		DistanceBits
	}
}
