/// <summary>
/// Computes a 32-byte digest, or 28 bytes when fullLength is false, over 64-byte blocks with an
/// 8-byte bit count. It relies on BlockHashBase to buffer and pad input, to call ProcessBlock once
/// per block and to call ProduceHash at the end. The constructor fixes the variant and calls Reset,
/// which picks one of two initial states for state0 to state7. ProcessBlock expands each block into
/// words, runs 64 rounds on copies of the state and adds the result back. ProduceHash writes the
/// state big-endian and leaves out state7 for the short variant.
/// </summary>
internal class Sha256Hash : BlockHashBase
{
	private uint state0;

	private uint state1;

	private uint state2;

	private uint state3;

	private uint state4;

	private uint state5;

	private uint state6;

	private uint state7;

	/// <summary>
	/// Round i of ProcessBlock adds RoundConstants[i].
	/// </summary>
	private static uint[] RoundConstants = new uint[64]
	{
		1116352408u,
		1899447441u,
		3049323471u,
		3921009573u,
		961987163u,
		1508970993u,
		2453635748u,
		2870763221u,
		3624381080u,
		310598401u,
		607225278u,
		1426881987u,
		1925078388u,
		2162078206u,
		2614888103u,
		3248222580u,
		3835390401u,
		4022224774u,
		264347078u,
		604807628u,
		770255983u,
		1249150122u,
		1555081692u,
		1996064986u,
		2554220882u,
		2821834349u,
		2952996808u,
		3210313671u,
		3336571891u,
		3584528711u,
		113926993u,
		338241895u,
		666307205u,
		773529912u,
		1294757372u,
		1396182291u,
		1695183700u,
		1986661051u,
		2177026350u,
		2456956037u,
		2730485921u,
		2820302411u,
		3259730800u,
		3345764771u,
		3516065817u,
		3600352804u,
		4094571909u,
		275423344u,
		430227734u,
		506948616u,
		659060556u,
		883997877u,
		958139571u,
		1322822218u,
		1537002063u,
		1747873779u,
		1955562222u,
		2024104815u,
		2227730452u,
		2361852424u,
		2428436474u,
		2756734187u,
		3204031479u,
		3329325298u
	};

	private uint[] words;

	private bool isFullLength;

	private int hashSize;

	public override int HashSize => hashSize;

	protected override int BlockSize => 64;

	protected override int LengthFieldSize => 8;

	protected override byte[] ProduceHash()
	{
		// HashSize is in bits, so 256 gives 32 bytes and 224 gives 28, which is room for exactly
		// seven words.
		byte[] result = new byte[HashSize / 8];
		WriteUInt32BigEndian(result, 0, state0);
		WriteUInt32BigEndian(result, 4, state1);
		WriteUInt32BigEndian(result, 8, state2);
		WriteUInt32BigEndian(result, 12, state3);
		WriteUInt32BigEndian(result, 16, state4);
		WriteUInt32BigEndian(result, 20, state5);
		WriteUInt32BigEndian(result, 24, state6);
		if (isFullLength)
		{
			WriteUInt32BigEndian(result, 28, state7);
		}
		return result;
	}

	public Sha256Hash(bool fullLength)
	{
		isFullLength = fullLength;
		hashSize = (fullLength ? 256 : 224);
		words = new uint[64];
		Reset();
	}

	private uint ReadUInt32BigEndian(byte[] data, ref int offset)
	{
		uint value = (uint)data[offset++] << 24;
		value |= (uint)data[offset++] << 16;
		value |= (uint)data[offset++] << 8;
		return value | data[offset++];
	}

	public override void Reset()
	{
		base.Reset();
		// Clears the schedule left by the previous message.
		System.Array.Clear(words, 0, words.Length);
		if (isFullLength)
		{
			state0 = 1779033703u;
			state1 = 3144134277u;
			state2 = 1013904242u;
			state3 = 2773480762u;
			state4 = 1359893119u;
			state5 = 2600822924u;
			state6 = 528734635u;
			state7 = 1541459225u;
		}
		else
		{
			state0 = 3238371032u;
			state1 = 914150663u;
			state2 = 812702999u;
			state3 = 4144912697u;
			state4 = 4290775857u;
			state5 = 1750603025u;
			state6 = 1694076839u;
			state7 = 3204075428u;
		}
	}

	protected override void ProcessBlock(byte[] data, int offset)
	{
		for (int i = 0; i < 16; i++)
		{
			words[i] = ReadUInt32BigEndian(data, ref offset);
		}
		for (int i = 16; i < 64; i++)
		{
			uint w2 = words[i - 2];
			uint w15 = words[i - 15];
			// Each later word combines two rotations and a shift of words[i - 2] and of words[i -
			// 15] with words[i - 7] and words[i - 16]. The sum wraps mod 2^32, as uint addition
			// does.
			words[i] = (((w2 >> 17) | (w2 << 15)) ^ ((w2 >> 19) | (w2 << 13)) ^ (w2 >> 10)) + words[i - 7] + (((w15 >> 7) | (w15 << 25)) ^ ((w15 >> 18) | (w15 << 14)) ^ (w15 >> 3)) + words[i - 16];
		}
		uint a = state0;
		uint b = state1;
		uint c = state2;
		uint d = state3;
		uint e = state4;
		uint f = state5;
		uint g = state6;
		uint h = state7;
		for (int i = 0; i < 64; i++)
		{
			// (e & (f ^ g)) ^ g takes f's bit where e is 1 and g's bit where e is 0.
			uint temp1 = h + (((e >> 6) | (e << 26)) ^ ((e >> 11) | (e << 21)) ^ ((e >> 25) | (e << 7))) + ((e & (f ^ g)) ^ g) + RoundConstants[i] + words[i];
			// (a & (b | c)) | (b & c) is the bitwise majority of a, b and c, so bits 1, 0, 1 give
			// 1.
			uint temp2 = (((a >> 2) | (a << 30)) ^ ((a >> 13) | (a << 19)) ^ ((a >> 22) | (a << 10))) + ((a & (b | c)) | (b & c));
			h = g;
			g = f;
			f = e;
			e = d + temp1;
			d = c;
			c = b;
			b = a;
			a = temp1 + temp2;
		}
		// Adding into the old state chains the blocks, so each result depends on all earlier
		// blocks.
		state0 = a + state0;
		state1 = b + state1;
		state2 = c + state2;
		state3 = d + state3;
		state4 = e + state4;
		state5 = f + state5;
		state6 = g + state6;
		state7 = h + state7;
	}
}
