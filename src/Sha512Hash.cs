/// <summary>
/// Computes a 64-byte digest, or 48 bytes when fullLength is false, over 128-byte blocks with a
/// 16-byte bit count, in the same way as Sha256Hash but with 64-bit words. BlockHashBase buffers
/// and pads input, calls ProcessBlock once per block and then calls ProduceHash. The constructor
/// fixes the variant and calls Reset, which loads one of two initial states. ProcessBlock expands
/// each block into 80 schedule words, runs 80 rounds on copies of state0 to state7 and adds the
/// result back. ProduceHash writes the state big-endian and drops state6 and state7 for the short
/// variant.
/// </summary>
internal class Sha512Hash : BlockHashBase
{
	private ulong state0;

	private ulong state1;

	private ulong state2;

	private ulong state3;

	private ulong state4;

	private ulong state5;

	private ulong state6;

	private ulong state7;

	/// <summary>
	/// Round i adds RoundConstants[i], so there is one entry per round and 80 in all.
	/// </summary>
	private static ulong[] RoundConstants = new ulong[80]
	{
		4794697086780616226uL,
		8158064640168781261uL,
		13096744586834688815uL,
		16840607885511220156uL,
		4131703408338449720uL,
		6480981068601479193uL,
		10538285296894168987uL,
		12329834152419229976uL,
		15566598209576043074uL,
		1334009975649890238uL,
		2608012711638119052uL,
		6128411473006802146uL,
		8268148722764581231uL,
		9286055187155687089uL,
		11230858885718282805uL,
		13951009754708518548uL,
		16472876342353939154uL,
		17275323862435702243uL,
		1135362057144423861uL,
		2597628984639134821uL,
		3308224258029322869uL,
		5365058923640841347uL,
		6679025012923562964uL,
		8573033837759648693uL,
		10970295158949994411uL,
		12119686244451234320uL,
		12683024718118986047uL,
		13788192230050041572uL,
		14330467153632333762uL,
		15395433587784984357uL,
		489312712824947311uL,
		1452737877330783856uL,
		2861767655752347644uL,
		3322285676063803686uL,
		5560940570517711597uL,
		5996557281743188959uL,
		7280758554555802590uL,
		8532644243296465576uL,
		9350256976987008742uL,
		10552545826968843579uL,
		11727347734174303076uL,
		12113106623233404929uL,
		14000437183269869457uL,
		14369950271660146224uL,
		15101387698204529176uL,
		15463397548674623760uL,
		17586052441742319658uL,
		1182934255886127544uL,
		1847814050463011016uL,
		2177327727835720531uL,
		2830643537854262169uL,
		3796741975233480872uL,
		4115178125766777443uL,
		5681478168544905931uL,
		6601373596472566643uL,
		7507060721942968483uL,
		8399075790359081724uL,
		8693463985226723168uL,
		9568029438360202098uL,
		10144078919501101548uL,
		10430055236837252648uL,
		11840083180663258601uL,
		13761210420658862357uL,
		14299343276471374635uL,
		14566680578165727644uL,
		15097957966210449927uL,
		16922976911328602910uL,
		17689382322260857208uL,
		500013540394364858uL,
		748580250866718886uL,
		1242879168328830382uL,
		1977374033974150939uL,
		2944078676154940804uL,
		3659926193048069267uL,
		4368137639120453308uL,
		4836135668995329356uL,
		5532061633213252278uL,
		6448918945643986474uL,
		6902733635092675308uL,
		7801388544844847127uL
	};

	/// <summary>
	/// The schedule is reused across blocks: 16 words are read from the block and 64 are derived
	/// from them.
	/// </summary>
	private ulong[] words;

	private bool isFullLength;

	private int hashSize;

	public override int HashSize => hashSize;

	protected override int BlockSize => 128;

	/// <summary>
	/// A 16-byte field makes BlockHashBase write bitCountHigh into the trailer, so inputs beyond
	/// 2^64 bits keep counting instead of throwing.
	/// </summary>
	protected override int LengthFieldSize => 16;

	protected override byte[] ProduceHash()
	{
		// 512 bits give 64 bytes and 384 give 48, which state0 to state5 fill on their own.
		byte[] result = new byte[HashSize / 8];
		WriteUInt64BigEndian(result, 0, state0);
		WriteUInt64BigEndian(result, 8, state1);
		WriteUInt64BigEndian(result, 16, state2);
		WriteUInt64BigEndian(result, 24, state3);
		WriteUInt64BigEndian(result, 32, state4);
		WriteUInt64BigEndian(result, 40, state5);
		if (isFullLength)
		{
			WriteUInt64BigEndian(result, 48, state6);
			WriteUInt64BigEndian(result, 56, state7);
		}
		return result;
	}

	public Sha512Hash(bool fullLength)
	{
		isFullLength = fullLength;
		hashSize = (fullLength ? 512 : 384);
		words = new ulong[80];
		Reset();
	}

	private ulong ReadUInt64BigEndian(byte[] data, ref int offset)
	{
		// Reads eight bytes most significant first and leaves offset past them, so bytes
		// 0,0,0,0,0,0,1,2 give 258.
		ulong value = (ulong)data[offset++] << 56;
		value |= (ulong)data[offset++] << 48;
		value |= (ulong)data[offset++] << 40;
		value |= (ulong)data[offset++] << 32;
		value |= (ulong)data[offset++] << 24;
		value |= (ulong)data[offset++] << 16;
		value |= (ulong)data[offset++] << 8;
		return value | data[offset++];
	}

	public override void Reset()
	{
		base.Reset();
		// Clears the schedule left by the previous message before the initial state is loaded.
		System.Array.Clear(words, 0, words.Length);
		if (isFullLength)
		{
			state0 = 7640891576956012808uL;
			state1 = 13503953896175478587uL;
			state2 = 4354685564936845355uL;
			state3 = 11912009170470909681uL;
			state4 = 5840696475078001361uL;
			state5 = 11170449401992604703uL;
			state6 = 2270897969802886507uL;
			state7 = 6620516959819538809uL;
		}
		else
		{
			state0 = 14680500436340154072uL;
			state1 = 7105036623409894663uL;
			state2 = 10473403895298186519uL;
			state3 = 1526699215303891257uL;
			state4 = 7436329637833083697uL;
			state5 = 10282925794625328401uL;
			state6 = 15784041429090275239uL;
			state7 = 5167115440072839076uL;
		}
	}

	protected override void ProcessBlock(byte[] data, int offset)
	{
		for (int i = 0; i < 16; i++)
		{
			words[i] = ReadUInt64BigEndian(data, ref offset);
		}
		for (int i = 16; i < 80; i++)
		{
			ulong w2 = words[i - 2];
			ulong w15 = words[i - 15];
			// Each pair such as (w15 >> 1) | (w15 << 63) is a right rotation whose shifts sum to
			// 64, and the sum wraps mod 2^64.
			words[i] = (((w2 >> 19) | (w2 << 45)) ^ ((w2 >> 61) | (w2 << 3)) ^ (w2 >> 6)) + words[i - 7] + (((w15 >> 1) | (w15 << 63)) ^ ((w15 >> 8) | (w15 << 56)) ^ (w15 >> 7)) + words[i - 16];
		}
		ulong a = state0;
		ulong b = state1;
		ulong c = state2;
		ulong d = state3;
		ulong e = state4;
		ulong f = state5;
		ulong g = state6;
		ulong h = state7;
		for (int i = 0; i < 80; i++)
		{
			// The selection and majority terms match Sha256Hash; only the rotation amounts, the
			// word width and the 80-round count differ.
			ulong temp1 = h + (((e >> 14) | (e << 50)) ^ ((e >> 18) | (e << 46)) ^ ((e >> 41) | (e << 23))) + ((e & (f ^ g)) ^ g) + RoundConstants[i] + words[i];
			ulong temp2 = (((a >> 28) | (a << 36)) ^ ((a >> 34) | (a << 30)) ^ ((a >> 39) | (a << 25))) + ((a & (b | c)) | (b & c));
			h = g;
			g = f;
			f = e;
			e = d + temp1;
			d = c;
			c = b;
			b = a;
			a = temp1 + temp2;
		}
		// Feeding the round output back into the state links each block to all the blocks before
		// it.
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
