/*
 * Holds the shared streaming logic for a hash with 64-byte blocks and a 128-bit little-endian
 * result. HashCore2 collects input in Buffer and hands each full block to the subclass's
 * ProcessBlock. HashFinal2 appends the byte 128, zero fill and a 64-bit bit count over one or two
 * last blocks, then writes StateA to StateD out. Reset must run before reuse, since HashFinal2
 * leaves the state as it ends.
 */
using System;

abstract class Md4Base : IHashAlgorithm, IDisposable {
	protected uint StateA;protected uint StateB;protected uint StateC;protected uint StateD;protected uint[] WordBuffer;protected byte[] Buffer;protected int BufferOffset;protected long BitCount;

	protected abstract void ProcessBlock(byte[] block, int offset);

	public Md4Base() {
		this.WordBuffer = new uint[16];
		this.Buffer = new byte[64];
		this.Reset();
	}
	public void Reset() {
		this.StateA = 1732584193;
		this.StateB = 4023233417u;
		this.StateC = 2562383102u;
		this.StateD = 271733878;
		this.BufferOffset = 0;
		this.BitCount = 0L;
	}
	public void HashCore2(byte[] data, int offset, int count) {
		if (count == 0)
			return;
		this.BitCount += count << 3;
		int space = this.Buffer.Length - this.BufferOffset;
		// The strict comparison keeps Buffer from being left full: input that exactly fills it is
		// processed at once. BufferOffset therefore stays below 64 between calls, which HashFinal2
		// needs to store its marker byte.
		if (count < space)
		{
			Array.Copy(data, offset, this.Buffer, this.BufferOffset, count);
			this.BufferOffset += count;
		}
		else
		{
			Array.Copy(data, offset, this.Buffer, this.BufferOffset, space);
			offset += space;
			count -= space;
			this.ProcessBlock(this.Buffer, 0);
			this.BufferOffset = 0;
			// Example: with BufferOffset 60 and count 100, 4 bytes complete the buffer, one
			// 64-byte block is hashed straight from data, and the last 32 bytes wait in Buffer.
			while (count >= this.Buffer.Length)
			{
				this.ProcessBlock(data, offset);
				offset += this.Buffer.Length;
				count -= this.Buffer.Length;
			}
			if (count > 0)
			{
				Array.Copy(data, offset, this.Buffer, 0, count);
				this.BufferOffset += count;
			}
		}
	}
	public byte[] HashFinal2() {
		this.Buffer[this.BufferOffset++] = 128;
		// Above 56 there is no room for the 8-byte count, so the padded block is hashed and a
		// zeroed one follows; for example, 56 buffered bytes become 57 here. At exactly 56 nothing
		// needs clearing.
		if (this.BufferOffset > 56)
		{
			if (this.BufferOffset < this.Buffer.Length)
			{
				Array.Clear(this.Buffer, this.BufferOffset, this.Buffer.Length - this.BufferOffset);
			}
			this.ProcessBlock(this.Buffer, 0);
			Array.Clear(this.Buffer, 0, 56);
		}
		else if (this.BufferOffset < 56)
		{
			Array.Clear(this.Buffer, this.BufferOffset, 56 - this.BufferOffset);
		}
		// Bytes 56 to 63 carry the bit count, low word first.
		Md4Base.WriteUInt32LE(this.Buffer, 56, (uint)this.BitCount);
		Md4Base.WriteUInt32LE(this.Buffer, 60, (uint)(this.BitCount >> 32));
		this.ProcessBlock(this.Buffer, 0);
		byte[] hash = new byte[16];
		Md4Base.WriteUInt32LE(hash, 0, this.StateA);
		Md4Base.WriteUInt32LE(hash, 4, this.StateB);
		Md4Base.WriteUInt32LE(hash, 8, this.StateC);
		Md4Base.WriteUInt32LE(hash, 12, this.StateD);
		return hash;
	}
	protected static void WriteUInt32LE(byte[] buffer, int offset, uint value) {
		buffer[offset] = (byte)value;
		buffer[offset + 1] = (byte)(value >> 8);
		buffer[offset + 2] = (byte)(value >> 16);
		buffer[offset + 3] = (byte)(value >> 24);
	}
	protected static uint ReadUInt32LE(byte[] buffer, int offset) {
		if (!BitConverter.IsLittleEndian)
		{
			return (uint)(buffer[offset] | buffer[offset + 1] << 8 | buffer[offset + 2] << 16 | buffer[offset + 3] << 24);
		}
		return BitConverter.ToUInt32(buffer, offset);
	}

	public static uint RotateLeft(uint value, int bits) {
		return value << bits | value >> 32 - bits;
	}
	public int HashSize
	{
		get
		{
			return 128;
		}
	}
	public void Dispose() {
		this.Reset();
	}
}
