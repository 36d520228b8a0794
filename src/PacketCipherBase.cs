/*
 * Shared state for packet ciphers: the transform, the MAC, block sizes, and the packet sequence
 * number kept both as an integer and as four big-endian bytes. A new instance can take over a
 * previous one's sequence state, so the count continues across a key change.
 */
using System;
using System.Security.Cryptography;

internal abstract class PacketCipherBase
{
	protected readonly byte[] SequenceBuffer;

	protected uint CurrentSequence;

	protected readonly ICryptoTransform transform;

	protected readonly int inputBlockSize;

	protected readonly int cipherBlockSize;

	protected readonly IHashAlgorithm hash;

	protected readonly int hashLength;

	protected byte[] key;

	protected int pendingLength;

	public bool IsStream
	{
		get
		{
			if (transform != null)
			{
				return transform.InputBlockSize == 1;
			}
			return true;
		}
	}

	public int BlockSize => cipherBlockSize;

	public PacketCipherBase()
	{
		SequenceBuffer = new byte[4];
		key = new byte[0];
		cipherBlockSize = 8;
		inputBlockSize = 8;
	}

	public PacketCipherBase(PacketCipherBase previous, HashComputer2 mac, ICryptoTransform cryptoTransform)
	{
		// The byte array is shared with the previous instance, not copied.
		SequenceBuffer = previous.SequenceBuffer;
		CurrentSequence = previous.CurrentSequence;
		key = previous.key;
		transform = cryptoTransform;
		inputBlockSize = cryptoTransform.InputBlockSize;
		// Stream transforms report a block size of 1, so packets are still aligned to at least 8
		// bytes.
		cipherBlockSize = Math.Max(inputBlockSize, 8);
		hash = mac.CreateHashTransform();
		hashLength = hash.HashSize / 8;
	}

	public uint SequenceNumber => CurrentSequence;

	protected void IncrementSequence()
	{
		uint next = CurrentSequence + 1u;
		// The bytes are incremented with carry: 0x000000FF becomes 00 00 01 00. At 0xFFFFFFFF both
		// the integer and the bytes wrap to zero.
		if (++SequenceBuffer[3] == 0 && ++SequenceBuffer[2] == 0 && ++SequenceBuffer[1] == 0)
		{
			SequenceBuffer[0]++;
		}
		CurrentSequence = next;
	}
}
