/// <summary>
/// MD5 compression of one 64-byte block: four rounds of 16 steps over the four state words.
/// </summary>
internal class Md5Transform : Md4Base
{
// Methods
protected override void ProcessBlock(byte[] buffer, int offset)
{
uint a = this.StateA;
uint b = this.StateB;
uint c = this.StateC;
uint d = this.StateD;
// Loads 16 little-endian words; the steps below use x[0] to x[15].
for (int i = 0; i < this.WordBuffer.Length; i += 1)
{
this.WordBuffer[i] = Md4Base.ReadUInt32LE(buffer, offset);
offset += 4;
}
uint[] x = this.WordBuffer;
// Each step rotates the roles a, d, c, b, so every word is updated four times per round. Rotations
// cycle 7, 12, 17, 22 here, then 5, 9, 14, 20, then 4, 11, 16, 23, then 6, 10, 15, 21.
a = Md5Transform.RoundF(a, b, c, d, x[0], 7, 3614090360u);
d = Md5Transform.RoundF(d, a, b, c, x[1], 12, 3905402710u);
c = Md5Transform.RoundF(c, d, a, b, x[2], 17, 606105819u);
b = Md5Transform.RoundF(b, c, d, a, x[3], 22, 3250441966u);
a = Md5Transform.RoundF(a, b, c, d, x[4], 7, 4118548399u);
d = Md5Transform.RoundF(d, a, b, c, x[5], 12, 1200080426u);
c = Md5Transform.RoundF(c, d, a, b, x[6], 17, 2821735955u);
b = Md5Transform.RoundF(b, c, d, a, x[7], 22, 4249261313u);
a = Md5Transform.RoundF(a, b, c, d, x[8], 7, 1770035416u);
d = Md5Transform.RoundF(d, a, b, c, x[9], 12, 2336552879u);
c = Md5Transform.RoundF(c, d, a, b, x[10], 17, 4294925233u);
b = Md5Transform.RoundF(b, c, d, a, x[11], 22, 2304563134u);
a = Md5Transform.RoundF(a, b, c, d, x[12], 7, 1804603682u);
d = Md5Transform.RoundF(d, a, b, c, x[13], 12, 4254626195u);
c = Md5Transform.RoundF(c, d, a, b, x[14], 17, 2792965006u);
b = Md5Transform.RoundF(b, c, d, a, x[15], 22, 1236535329u);
// Message word order differs per round. Round 1 is sequential. Round 2 uses (1 + 5i) mod 16,
// giving 1, 6, 11, 0. Round 3 uses (5 + 3i) mod 16, giving 5, 8, 11. Round 4 uses 7i mod 16,
// giving 0, 7, 14.
a = Md5Transform.RoundG(a, b, c, d, x[1], 5, 4129170786u);
d = Md5Transform.RoundG(d, a, b, c, x[6], 9, 3225465664u);
c = Md5Transform.RoundG(c, d, a, b, x[11], 14, 643717713u);
b = Md5Transform.RoundG(b, c, d, a, x[0], 20, 3921069994u);
a = Md5Transform.RoundG(a, b, c, d, x[5], 5, 3593408605u);
d = Md5Transform.RoundG(d, a, b, c, x[10], 9, 38016083u);
c = Md5Transform.RoundG(c, d, a, b, x[15], 14, 3634488961u);
b = Md5Transform.RoundG(b, c, d, a, x[4], 20, 3889429448u);
a = Md5Transform.RoundG(a, b, c, d, x[9], 5, 568446438u);
d = Md5Transform.RoundG(d, a, b, c, x[14], 9, 3275163606u);
c = Md5Transform.RoundG(c, d, a, b, x[3], 14, 4107603335u);
b = Md5Transform.RoundG(b, c, d, a, x[8], 20, 1163531501u);
a = Md5Transform.RoundG(a, b, c, d, x[13], 5, 2850285829u);
d = Md5Transform.RoundG(d, a, b, c, x[2], 9, 4243563512u);
c = Md5Transform.RoundG(c, d, a, b, x[7], 14, 1735328473u);
b = Md5Transform.RoundG(b, c, d, a, x[12], 20, 2368359562u);
a = Md5Transform.RoundH(a, b, c, d, x[5], 4, 4294588738u);
d = Md5Transform.RoundH(d, a, b, c, x[8], 11, 2272392833u);
c = Md5Transform.RoundH(c, d, a, b, x[11], 16, 1839030562u);
b = Md5Transform.RoundH(b, c, d, a, x[14], 23, 4259657740u);
a = Md5Transform.RoundH(a, b, c, d, x[1], 4, 2763975236u);
d = Md5Transform.RoundH(d, a, b, c, x[4], 11, 1272893353u);
c = Md5Transform.RoundH(c, d, a, b, x[7], 16, 4139469664u);
b = Md5Transform.RoundH(b, c, d, a, x[10], 23, 3200236656u);
a = Md5Transform.RoundH(a, b, c, d, x[13], 4, 681279174u);
d = Md5Transform.RoundH(d, a, b, c, x[0], 11, 3936430074u);
c = Md5Transform.RoundH(c, d, a, b, x[3], 16, 3572445317u);
b = Md5Transform.RoundH(b, c, d, a, x[6], 23, 76029189u);
a = Md5Transform.RoundH(a, b, c, d, x[9], 4, 3654602809u);
d = Md5Transform.RoundH(d, a, b, c, x[12], 11, 3873151461u);
c = Md5Transform.RoundH(c, d, a, b, x[15], 16, 530742520u);
b = Md5Transform.RoundH(b, c, d, a, x[2], 23, 3299628645u);
a = Md5Transform.RoundI(a, b, c, d, x[0], 6, 4096336452u);
d = Md5Transform.RoundI(d, a, b, c, x[7], 10, 1126891415u);
c = Md5Transform.RoundI(c, d, a, b, x[14], 15, 2878612391u);
b = Md5Transform.RoundI(b, c, d, a, x[5], 21, 4237533241u);
a = Md5Transform.RoundI(a, b, c, d, x[12], 6, 1700485571u);
d = Md5Transform.RoundI(d, a, b, c, x[3], 10, 2399980690u);
c = Md5Transform.RoundI(c, d, a, b, x[10], 15, 4293915773u);
b = Md5Transform.RoundI(b, c, d, a, x[1], 21, 2240044497u);
a = Md5Transform.RoundI(a, b, c, d, x[8], 6, 1873313359u);
d = Md5Transform.RoundI(d, a, b, c, x[15], 10, 4264355552u);
c = Md5Transform.RoundI(c, d, a, b, x[6], 15, 2734768916u);
b = Md5Transform.RoundI(b, c, d, a, x[13], 21, 1309151649u);
a = Md5Transform.RoundI(a, b, c, d, x[4], 6, 4149444226u);
d = Md5Transform.RoundI(d, a, b, c, x[11], 10, 3174756917u);
c = Md5Transform.RoundI(c, d, a, b, x[2], 15, 718787259u);
b = Md5Transform.RoundI(b, c, d, a, x[9], 21, 3951481745u);
// Adding the block result to the previous state is what chains blocks together. uint addition
// wraps modulo 2^32.
this.StateA += a;
this.StateB += b;
this.StateC += c;
this.StateD += d;
}

private static uint RoundF(uint a, uint b, uint c, uint d, uint x, int shift, uint constant)
{
return (b + Md4Base.RotateLeft(a + ((b & c) | (~b & d)) + x + constant, shift));
}

private static uint RoundG(uint a, uint b, uint c, uint d, uint x, int shift, uint constant)
{
// Takes c where the bit of d is 0 and b where it is 1.
return (b + Md4Base.RotateLeft(a + ((b & d) | (c & ~d)) + x + constant, shift));
}

private static uint RoundH(uint a, uint b, uint c, uint d, uint x, int shift, uint constant)
{
return (b + Md4Base.RotateLeft(a + (b ^ c ^ d) + x + constant, shift));
}

private static uint RoundI(uint a, uint b, uint c, uint d, uint x, int shift, uint constant)
{
// Unlike the other three, this function uses d inverted inside the OR.
return (b + Md4Base.RotateLeft(a + (c ^ (b | ~d)) + x + constant, shift));
}
}
