/// <summary>
/// Supplies the block step for Md4Base. Each 64-byte block is read as sixteen little-endian words
/// and mixed into the four state words by three passes of sixteen steps. Each pass has its own
/// mixing function, word order and rotation amounts, and the result is added back into the state.
/// Md4Base does the buffering, padding and output, so this class defines only ProcessBlock and its
/// three step helpers.
/// </summary>
class Md4Implementation : Md4Base {
	protected override void ProcessBlock(byte[] block, int offset) {
		uint a = this.StateA;
		uint b = this.StateB;
		uint c = this.StateC;
		uint d = this.StateD;
		// Words are read through ReadUInt32LE so the layout is the same on big- and little-endian
		// hosts; offset advances 4 per word, covering 64 bytes.
		for (int i = 0; i < this.WordBuffer.Length; i++)
		{
			this.WordBuffer[i] = Md4Base.ReadUInt32LE(block, offset);
			offset += 4;
		}
		// The updated register cycles a, d, c, b, and each step reads the other three. This pass
		// takes words in order 0 to 15 with shifts 3, 7, 11, 19.
		a = Md4Implementation.Round1(a, b, c, d, this.WordBuffer[0], 3);
		d = Md4Implementation.Round1(d, a, b, c, this.WordBuffer[1], 7);
		c = Md4Implementation.Round1(c, d, a, b, this.WordBuffer[2], 11);
		b = Md4Implementation.Round1(b, c, d, a, this.WordBuffer[3], 19);
		a = Md4Implementation.Round1(a, b, c, d, this.WordBuffer[4], 3);
		d = Md4Implementation.Round1(d, a, b, c, this.WordBuffer[5], 7);
		c = Md4Implementation.Round1(c, d, a, b, this.WordBuffer[6], 11);
		b = Md4Implementation.Round1(b, c, d, a, this.WordBuffer[7], 19);
		a = Md4Implementation.Round1(a, b, c, d, this.WordBuffer[8], 3);
		d = Md4Implementation.Round1(d, a, b, c, this.WordBuffer[9], 7);
		c = Md4Implementation.Round1(c, d, a, b, this.WordBuffer[10], 11);
		b = Md4Implementation.Round1(b, c, d, a, this.WordBuffer[11], 19);
		a = Md4Implementation.Round1(a, b, c, d, this.WordBuffer[12], 3);
		d = Md4Implementation.Round1(d, a, b, c, this.WordBuffer[13], 7);
		c = Md4Implementation.Round1(c, d, a, b, this.WordBuffer[14], 11);
		b = Md4Implementation.Round1(b, c, d, a, this.WordBuffer[15], 19);
		// The second pass takes words column-wise (0, 4, 8, 12, then 1, 5, 9, 13 and so on) with
		// shifts 3, 5, 9, 13.
		a = Md4Implementation.Round2(a, b, c, d, this.WordBuffer[0], 3);
		d = Md4Implementation.Round2(d, a, b, c, this.WordBuffer[4], 5);
		c = Md4Implementation.Round2(c, d, a, b, this.WordBuffer[8], 9);
		b = Md4Implementation.Round2(b, c, d, a, this.WordBuffer[12], 13);
		a = Md4Implementation.Round2(a, b, c, d, this.WordBuffer[1], 3);
		d = Md4Implementation.Round2(d, a, b, c, this.WordBuffer[5], 5);
		c = Md4Implementation.Round2(c, d, a, b, this.WordBuffer[9], 9);
		b = Md4Implementation.Round2(b, c, d, a, this.WordBuffer[13], 13);
		a = Md4Implementation.Round2(a, b, c, d, this.WordBuffer[2], 3);
		d = Md4Implementation.Round2(d, a, b, c, this.WordBuffer[6], 5);
		c = Md4Implementation.Round2(c, d, a, b, this.WordBuffer[10], 9);
		b = Md4Implementation.Round2(b, c, d, a, this.WordBuffer[14], 13);
		a = Md4Implementation.Round2(a, b, c, d, this.WordBuffer[3], 3);
		d = Md4Implementation.Round2(d, a, b, c, this.WordBuffer[7], 5);
		c = Md4Implementation.Round2(c, d, a, b, this.WordBuffer[11], 9);
		b = Md4Implementation.Round2(b, c, d, a, this.WordBuffer[15], 13);
		// The third pass uses the order 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 with
		// shifts 3, 9, 11, 15.
		a = Md4Implementation.Round3(a, b, c, d, this.WordBuffer[0], 3);
		d = Md4Implementation.Round3(d, a, b, c, this.WordBuffer[8], 9);
		c = Md4Implementation.Round3(c, d, a, b, this.WordBuffer[4], 11);
		b = Md4Implementation.Round3(b, c, d, a, this.WordBuffer[12], 15);
		a = Md4Implementation.Round3(a, b, c, d, this.WordBuffer[2], 3);
		d = Md4Implementation.Round3(d, a, b, c, this.WordBuffer[10], 9);
		c = Md4Implementation.Round3(c, d, a, b, this.WordBuffer[6], 11);
		b = Md4Implementation.Round3(b, c, d, a, this.WordBuffer[14], 15);
		a = Md4Implementation.Round3(a, b, c, d, this.WordBuffer[1], 3);
		d = Md4Implementation.Round3(d, a, b, c, this.WordBuffer[9], 9);
		c = Md4Implementation.Round3(c, d, a, b, this.WordBuffer[5], 11);
		b = Md4Implementation.Round3(b, c, d, a, this.WordBuffer[13], 15);
		a = Md4Implementation.Round3(a, b, c, d, this.WordBuffer[3], 3);
		d = Md4Implementation.Round3(d, a, b, c, this.WordBuffer[11], 9);
		c = Md4Implementation.Round3(c, d, a, b, this.WordBuffer[7], 11);
		b = Md4Implementation.Round3(b, c, d, a, this.WordBuffer[15], 15);
		// uint addition wraps modulo 2^32 in the default unchecked context, and the chaining into
		// the state relies on that.
		this.StateA += a;
		this.StateB += b;
		this.StateC += c;
		this.StateD += d;
	}
	private static uint Round1(uint a, uint b, uint c, uint d, uint x, int s) {
		// Bit by bit, this yields c where b is 1 and d where b is 0.
		return Md4Base.RotateLeft(a + ((b & c) | ~b & d) + x, s);
	}
	private static uint Round2(uint a, uint b, uint c, uint d, uint x, int s) {
		// The middle term is the bitwise majority of b, c and d: a bit is set when at least two of
		// them have it.
		return Md4Base.RotateLeft(a + ((b & c) | (b & d) | (c & d)) + x + 1518500249u, s);
	}
	private static uint Round3(uint a, uint b, uint c, uint d, uint x, int s) {
		// The middle term is the bitwise parity of b, c and d.
		return Md4Base.RotateLeft(a + (b ^ c ^ d) + x + 1859775393u, s);
	}}
