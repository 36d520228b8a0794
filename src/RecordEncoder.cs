/*
 * Builds one or more records from a byte buffer, splitting it into fragments of at most
 * TlsConstants.MaxPlaintextLength bytes. EncodeCore rents one buffer sized for all fragments and
 * then loops over them. Each fragment is written as a plain record, or as an encrypted record when
 * WriteSettings are given, and the shared context's write counter advances after each one. The
 * unconsumed rest of the data is fed back in until nothing remains. Argument errors throw, while
 * failures during encoding become internal-error results.
 */
using System;

internal class RecordEncoder : IHandshakeBuilder
{
	protected struct EncodedPayload
	{
		[FieldOnly]
		private Segment<byte> encodedBytes;

		[FieldOnly]
		private BinaryBuffer writer;

		public Segment<byte> EncodedBytes
		{
			get
			{
				return this.encodedBytes;
			}
		}

		public BinaryBuffer Writer
		{
			get
			{
				return this.writer;
			}
		}

		public EncodedPayload(Segment<byte> encodedBytes, BinaryBuffer writer)
		{
			this.encodedBytes = encodedBytes;
			this.writer = writer;
		}
	}

	/// <summary>
	/// Defaults the record version to NamedGroup.Tls12.
	/// </summary>
	public Tls13Result<RecordBytes> EncodeRecord(Segment<byte> data, AlertLevel contentType, Option<WriteSettings> settings, ISequencedReader context)
	{
		return this.EncodeRecord(data, contentType, NamedGroup.Tls12, settings, context);
	}

	public Tls13Result<RecordBytes> EncodeRecord(Segment<byte> data, AlertLevel contentType, NamedGroup version, Option<WriteSettings> settings, ISequencedReader context)
	{
		TlsValues.ValidateContentType(contentType);
		// Only ApplicationData may be encoded from empty data. These argument checks throw because
		// they run before the try block.
		if (data.IsEmpty && contentType != AlertLevel.ApplicationData)
		{
			throw new System.ArgumentException(StringLookup.GetString(58765));
		}
		if (version == 0)
		{
			throw new System.ArgumentException(StringLookup.GetString(56626));
		}
		if (context == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(56792));
		}
		try
		{
			return this.EncodeCore(data, contentType, settings, context, version);
		}
		catch (System.Exception ex)
		{
			return Tls13Error.InternalErrorFrom(ex);
		}
	}

	protected virtual Tls13Result<RecordBytes> EncodeCore(Segment<byte> data, AlertLevel contentType, Option<WriteSettings> settings, ISequencedReader context, NamedGroup version)
	{
		// The buffer is sized for one more fragment than the number of full fragments. With data
		// exactly twice MaxPlaintextLength, chunks is 3, although the loop writes two records and
		// then stops on the empty rest. Each fragment budgets MaxCiphertextLength plus one header.
		int chunks = data.Count / TlsConstants.MaxPlaintextLength + 1;
		int size = chunks * TlsConstants.MaxCiphertextLength + chunks * TlsConstants.RecordHeaderLength;
		byte[] buffer = ObjectPool<byte>.Shared.Rent(size);
		BinaryBuffer writer = new BinaryBuffer(buffer);
		Tls13Result<RecordEncoder.EncodedPayload> result = RecordEncoder.CreatePayload(data, writer);
		// The starting write count lets the loop tell the first pass from later ones. It also lets
		// the result report how many records were written.
		ulong startSequence = context.SequenceNumber;
		while (result.HasValue)
		{
			Segment<byte> chunk = result.Value.EncodedBytes;
			// The loop stops once no data remains after at least one record. Empty input therefore
			// produces a single empty record.
			if (chunk.IsEmpty && context.SequenceNumber != startSequence)
			{
				break;
			}
			Tls13Result<CacheDescriptor> fragment = RecordEncoder.CreateFragment(chunk, contentType, version);
			Tls13Result<PairOne<CacheDescriptor, ushort>> joined = MonadExtensions.Select<CacheDescriptor, PairOne<CacheDescriptor, ushort>>(
				fragment,
				descriptor => new PairOne<CacheDescriptor, ushort>(descriptor, descriptor.Code));
			Tls13Result<PairOne<PairOne<CacheDescriptor, ushort>, CacheKey>> tied = MonadExtensions.Bind2<PairOne<CacheDescriptor, ushort>, CacheKey, PairOne<PairOne<CacheDescriptor, ushort>, CacheKey>>(
				joined,
				join => RecordEncoder.CreateCacheKey(join.LeftValue),
				(join, key) => new PairOne<PairOne<CacheDescriptor, ushort>, CacheKey>(join, key));
			// The descriptor's Code serves two purposes. It is the length written in a plain
			// record and the count of bytes dropped from chunk before the next pass.
			result = MonadExtensions.Bind2<PairOne<PairOne<CacheDescriptor, ushort>, CacheKey>, BinaryBuffer, RecordEncoder.EncodedPayload>(
				tied,
				tie => this.EncodeSegment(tie.LeftValue.LeftValue, tie.RightValue, settings, context, writer),
				(tie, written) => new RecordEncoder.EncodedPayload(chunk.Slice(tie.LeftValue.RightValue), writer));
			if (result.HasValue)
			{
				context.NextWriteSequence();
			}
		}
		return MonadExtensions.Select<RecordEncoder.EncodedPayload, RecordBytes>(result, payload =>
		{
			Segment<byte> bytes;
			// When the writer has gone past the rented array's length, its contents are taken with
			// ToArray. Otherwise the result is a slice of the rented array up to the write
			// position.
			if (writer.Position2 > buffer.Length)
			{
				bytes = (Segment<byte>)writer.ToArray();
			}
			else
			{
				bytes = ArrayExtensions.SliceRange<byte>(buffer, 0, writer.Position2);
			}
			// The count is the number of records written in this call, for example 2 for two
			// fragments.
			return new RecordBytes(bytes, context.SequenceNumber - startSequence);
		});
	}

	protected virtual Tls13Result<BinaryBuffer> WriteHeader(BinaryBuffer writer, AlertLevel contentType, NamedGroup version)
	{
		// Writes only the type and version; each caller appends the 16-bit length itself.
		writer.WriteByte((byte)contentType);
		writer.WriteUInt16BigEndian((ushort)version);
		return writer;
	}

	private Tls13Result<BinaryBuffer> EncodeSegment(CacheDescriptor descriptor, CacheKey key, Option<WriteSettings> settings, ISequencedReader context, BinaryBuffer writer)
	{
		// With settings, the fragment is encrypted from the cache key. Without settings, it is
		// written as is from the descriptor.
		return settings.Match<Tls13Result<BinaryBuffer>>(
			s => this.EncryptRecord(key, s, context, writer),
			() => this.WritePlainRecord(descriptor, writer));
	}

	private Tls13Result<BinaryBuffer> WritePlainRecord(CacheDescriptor descriptor, BinaryBuffer writer)
	{
		this.WriteHeader(writer, descriptor.Kind, descriptor.Owner);
		writer.WriteUInt16BigEndian(descriptor.Code);
		ByteWriterExtensions.WriteBuffer(writer, descriptor.Data);
		return writer;
	}

	private Tls13Result<BinaryBuffer> EncryptRecord(CacheKey key, WriteSettings settings, ISequencedReader context, BinaryBuffer writer)
	{
		Segment<byte> data = key.Identifier;
		// The inner plaintext is the fragment followed by one content-type byte taken from
		// key.Category, with no zero padding added. A 100-byte fragment gives 101 bytes.
		int size = data.Count + 1;
		Segment<byte> plain = ArrayExtensions.SliceRange<byte>(ObjectPool<byte>.Shared.Rent(size), 0, size);
		BinaryBuffer inner = new BinaryBuffer(plain);
		ByteWriterExtensions.WriteBuffer(inner, key.Identifier);
		inner.WriteByte((byte)key.Category);
		settings.ApplySequence(context);
		// The outer length counts the inner plaintext plus the tag. For example, 101 bytes and a
		// 16-byte tag give 117, which goes into both the additional data and the header.
		int length = plain.Count + (int)((ComponentBase)settings).TagSize;
		AeadAdditionalData2 additionalData = HandshakeHeaderBuilder.WriteHeader(length, AlertLevel.ApplicationData, ((ComponentBase)settings).CreateHeaderBuffer());
		((ComponentBase)settings).SetAdditionalData(additionalData);
		((ComponentBase)settings).Process(plain, plain);
		// The outer header always says ApplicationData and NamedGroup.Tls12. The real type travels
		// only in the encrypted inner byte.
		this.WriteHeader(writer, AlertLevel.ApplicationData, NamedGroup.Tls12);
		writer.WriteUInt16BigEndian((ushort)length);
		ByteWriterExtensions.WriteBuffer(writer, plain);
		// The tag is written just after the ciphertext, so the writer needs TagSize bytes of room
		// past its position.
		RecordEncoder.EnsureTagCapacity(settings, writer);
		// tag is a slice of the writer's buffer at the current position, which is where the tag
		// bytes belong.
		Segment<byte> tag = ByteReaderExtensions.ReadRemaining(writer).Slice(0, (int)((ComponentBase)settings).TagSize);
		AuthenticationTag attached = new AuthenticationTag(tag);
		settings.AttachTag(attached);
		// AuthenticationTag keeps a copy of the slice, so the tag written into that copy is moved
		// into the record.
		attached.Tag.CopyTo(tag);
		// Moves the position past the tag, because copying into the slice does not advance the
		// writer.
		writer.Position2 += (int)((ComponentBase)settings).TagSize;
		// Wipes the inner plaintext once its ciphertext has been written out.
		TlsBufferExtensions.Wipe(plain);
		return writer;
	}

	private static void EnsureTagCapacity(WriteSettings settings, BinaryBuffer writer)
	{
		// For example, capacity 100, position 95 and TagSize 16 need 111 bytes, so Length becomes
		// 116.
		if (writer.Capacity2 < writer.Position2 + (int)((ComponentBase)settings).TagSize)
		{
			writer.Length = writer.Capacity2 + (int)((ComponentBase)settings).TagSize;
		}
	}

	private static Tls13Result<RecordEncoder.EncodedPayload> CreatePayload(Segment<byte> data, BinaryBuffer writer)
	{
		return MonadExtensions.Wrap<RecordEncoder.EncodedPayload>(new RecordEncoder.EncodedPayload(data, writer));
	}

	private static Tls13Result<CacheKey> CreateCacheKey(CacheDescriptor descriptor)
	{
		// The key carries the fragment bytes and Kind, which EncryptRecord writes as the inner
		// type byte.
		return new CacheKey(descriptor.Data, descriptor.Kind, Segment<byte>.Empty);
	}

	private static Tls13Result<CacheDescriptor> CreateFragment(Segment<byte> data, AlertLevel contentType, NamedGroup version)
	{
		// Caps a fragment at MaxPlaintextLength; shorter data is taken whole.
		int length = System.Math.Min(data.Count, TlsConstants.MaxPlaintextLength);
		CacheDescriptor descriptor = new CacheDescriptor(contentType, data.Slice(0, length), version);
		return descriptor;
	}
}
