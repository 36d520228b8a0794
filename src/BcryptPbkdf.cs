using System;
using System.Text;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;

/// <summary>
/// Derives key bytes by repeated hashing, not bcrypt: each block is the previous block plus
/// password plus salt, hashed IterationCount times. Output is streamed, and leftover bytes of a
/// block are buffered for the next GetBytes call.
/// </summary>
internal class BcryptPbkdf : DeriveBytes
{
// Fields
private IHashAlgorithm hash;
private int hashSize;
private byte[] password;
private int iterations;
private byte[] salt;
private byte[] state;
private int bufferStart;
private int bufferEnd;
private byte[] buffer;

// Methods
private static byte[] GetPasswordBytes(string password)
{
if (password == null)
{
throw new ArgumentNullException(StringLookup.GetString(25626));
}
return (Encoding.UTF8.GetBytes(password));
}

public BcryptPbkdf(HashingAlgorithmId algorithm, string password, byte[] salt, int iterations) : this(algorithm, BcryptPbkdf.GetPasswordBytes(password), salt, iterations)
{
}

public BcryptPbkdf(HashingAlgorithmId algorithm, byte[] password, byte[] salt, int iterations)
{
if (password == null)
{
throw new ArgumentNullException(StringLookup.GetString(25626));
}
this.hash = new HashComputer2(algorithm).CreateHashTransform();
// HashSize is in bits, so hashSize is in bytes; a 160-bit hash gives 20.
this.hashSize = this.hash.HashSize / 8;
this.password = password;
this.Salt = salt;
this.IterationCount = iterations;
// Runs last so buffer and state are sized from hashSize.
this.Initialize();
}

private byte[] ComputeBlock()
{
// The state grows by appending password and salt, so each block depends on every block before it.
byte[] combined = new byte[this.state.Length + this.password.Length + this.salt.Length];
this.state.CopyTo(combined, 0);
this.password.CopyTo(combined, this.state.Length);
this.salt.CopyTo(combined, this.state.Length + this.password.Length);
this.state = combined;
for (int index = 0; index < this.iterations; index += 1)
{
this.hash.HashCore2(this.state, 0, this.state.Length);
this.state = this.hash.HashFinal2();
this.hash.Reset();
}
return (this.state);
}

private void Initialize()
{
// Old buffer and state are zeroed before they are replaced, so earlier derived bytes do not linger
// in them.
if (this.buffer != null)
{
Array.Clear(this.buffer, 0, this.buffer.Length);
}
this.buffer = new byte[this.hashSize];
if (this.state != null)
{
Array.Clear(this.state, 0, this.state.Length);
}
this.state = new byte[0];
this.bufferStart = 0;
this.bufferEnd = 0;
}

public override void Reset()
{
this.Initialize();
}

public override byte[] GetBytes(int cb)
{
// Zero or negative counts are rejected rather than returning an empty array.
if (cb <= 0)
{
throw new ArgumentOutOfRangeException(StringLookup.GetString(78861));
}
byte[] result = new byte[cb];
int available = this.bufferEnd - this.bufferStart;
int index = 0;
if (available > 0)
{
// When cb equals available, this branch is skipped: the buffer is drained and reset to empty
// instead.
if (cb < available)
{
Array.Copy(this.buffer, this.bufferStart, result, 0, cb);
this.bufferStart += cb;
return (result);
}
Array.Copy(this.buffer, this.bufferStart, result, 0, available);
index += available;
this.bufferStart = 0;
this.bufferEnd = 0;
}
while (index < cb)
{
byte[] block = this.ComputeBlock();
int remaining = cb - index;
// With a 20-byte hash and 32 bytes requested, the first block fills 20, the second fills 12, and
// its last 8 bytes are kept for the next call. An exact fit buffers nothing.
if (remaining <= this.hashSize)
{
Array.Copy(block, 0, result, index, remaining);
index += remaining;
// bufferStart is always 0 here, because a partly used buffer is either returned from early or
// reset above.
Array.Copy(block, remaining, this.buffer, this.bufferStart, this.hashSize - remaining);
this.bufferEnd = this.bufferEnd + this.hashSize - remaining;
return (result);
}
Array.Copy(block, 0, result, index, this.hashSize);
index += this.hashSize;
}
return (result);
}

public int IterationCount
{
get
{
return (this.iterations);
}
set
{
if (value <= 0)
{
throw new ArgumentOutOfRangeException(StringLookup.GetString(26928));
}
this.iterations = value;
// Changing the count restarts the output stream from the first block.
this.Initialize();
}
}

public byte[] Salt
{
get
{
return ((byte[])this.salt.Clone());
}
set
{
if (value == null)
{
throw new ArgumentNullException(StringLookup.GetString(26928));
}
// Salts shorter than 8 bytes are refused.
if (value.Length < 8)
{
throw new ArgumentException(StringLookup.GetString(30862), StringLookup.GetString(26928));
}
// Copied in and out, so callers cannot change the salt after it is set.
this.salt = (byte[])value.Clone();
this.Initialize();
}
}
}
