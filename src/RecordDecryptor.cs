/*
 * Parses one record from the front of a byte buffer and decrypts it when a payload handler is
 * supplied. DecodeRecord handles empty input and turns exceptions into error results. DecodeCore
 * reads the header or reuses a given one, and reports a partial header or body so the caller can
 * gather more bytes. It then runs DecryptOrPass, the plaintext length check and the empty-record
 * check in that order, stopping at the first error. A completed record yields its payload, content
 * type and the bytes left after it, and advances the shared read counter unless it is
 * ChangeCipherSpec.
 */
using System;

internal class RecordDecryptor : IHandshakeFactory
{
	/// <summary>
	/// Result of decoding one record. IsPadded is true only when the record went through decryption
	/// in DecryptRecord; it is false for passed-through plaintext and for ChangeCipherSpec.
	/// </summary>
	protected struct DecodedRecord
	{
		[FieldOnly]
		private Segment<byte> payload;

		[FieldOnly]
		private AlertLevel contentType;

		[FieldOnly]
		private bool isPadded;

		public Segment<byte> Payload
		{
			get
			{
				return this.payload;
			}
		}

		public AlertLevel ContentType
		{
			get
			{
				return this.contentType;
			}
		}

		public bool IsPadded
		{
			get
			{
				return this.isPadded;
			}
		}

		public DecodedRecord(Segment<byte> payload, AlertLevel contentType, bool isPadded)
		{
			this.payload = payload;
			this.contentType = contentType;
			this.isPadded = isPadded;
		}
	}

	public const string ErrCipherTextMaxExceeded = "Tls cipher text max size exceeded. The length MUST NOT exceed 2 ^ 14 + 256 bytes.";

	public const string ErrPlainTextMaxExceeded = "Tls plain text max size exceeded. The length MUST NOT exceed 16384 bytes.";

	public const string ErrInnerPlainTextMaxExceeded = "Tls inner plain text max size exceeded. The length MUST NOT exceed  2 ^ 14 + 1  bytes.";

	public const string ErrClearTextAllZero = "Clear text contains only zero bytes (padding).";

	public const string ErrUnknownContentType = "Unknown record content type.";

	public const string ErrEmptyHandshakeOrAlert = "Handshake and alert protocols does not allow empty record.";

	public Tls13Result<HandshakeParameters> DecodeRecord(Segment<byte> input, Option<RecordHeader> header, Option<IPayloadHandler> handler, ISequencedWriter sequence)
	{
		// sequence is required even for plaintext records, because DecodeCore advances its read
		// counter.
		if (sequence == null)
		{
			throw new System.ArgumentNullException(StringLookup.GetString(53944));
		}
		Tls13Result<HandshakeParameters> result;
		try
		{
			// Empty input returns HandshakeParameters.Default without touching the counter. Any
			// exception thrown while decoding becomes an internal-error result instead of
			// propagating.
			result = ((!input.IsEmpty) ? this.DecodeCore(input, header, handler, sequence) : HandshakeParameters.Default);
		}
		catch (System.Exception ex)
		{
			result = Tls13Error.InternalErrorFrom(ex);
		}
		return result;
	}

	protected virtual Tls13Result<RecordDecryptor.DecodedRecord> DecryptOrPass(Segment<byte> record, Option<IPayloadHandler> handler, ISequencedWriter sequence, AlertLevel contentType)
	{
		Tls13Result<RecordDecryptor.DecodedRecord> result;
		// Without a handler, the record body is returned unchanged under the header's content
		// type.
		if (!handler.IsSome)
		{
			result = new RecordDecryptor.DecodedRecord(record, contentType, false);
		}
		else
		{
			result = this.DecryptRecord(record, handler.GetValue(), sequence, contentType);
		}
		return result;
	}

	protected virtual Tls13Result<RecordDecryptor.DecodedRecord> DecryptRecord(Segment<byte> record, IPayloadHandler handler, ISequencedWriter sequence, AlertLevel contentType)
	{
		// ChangeCipherSpec records pass through undecrypted even when a handler is present.
		if (contentType == AlertLevel.ChangeCipherSpec)
		{
			return new RecordDecryptor.DecodedRecord(record, contentType, false);
		}
		// The additional data is built from the full record length, tag included, and the outer
		// content type. It must be set on the handler before Process runs.
		AeadAdditionalData2 additionalData = HandshakeHeaderBuilder.WriteHeader(record.Count, contentType, ((ComponentBase)handler).CreateHeaderBuffer());
		((ComponentBase)handler).SetAdditionalData(additionalData);
		// The final TagSize bytes of the record are the authentication tag and the rest is
		// ciphertext. For a 40-byte record and a 16-byte tag, bytes 24 to 39 are the tag and bytes
		// 0 to 23 are decrypted.
		AuthenticationTag tag = new AuthenticationTag(record.Slice(record.Count - (int)((ComponentBase)handler).TagSize), ((ComponentBase)handler).TagSize);
		handler.SetExpectedTag(tag);
		handler.ApplySequence(sequence);
		// plain is both the input and the output of Process, so decryption happens in place on
		// this buffer.
		Segment<byte> plain = record.Slice(0, record.Count - (int)((ComponentBase)handler).TagSize).Copy();
		try
		{
			((ComponentBase)handler).Process(plain, plain);
		}
		catch (System.Exception ex)
		{
			ExceptionHelpers.Rethrow(ex);
			return Tls13Error.BadRecordMac(ex);
		}
		if (plain.Count > 16385)
		{
			return Tls13Error.RecordOverflow(StringLookup.GetString(53926));
		}
		// Trailing zero bytes are padding, so the scan stops at the last nonzero byte, which holds
		// the inner content type. For decrypted bytes 65 66 23 0 0, last ends at 2 and content is
		// 65 66 23. The inner type is then 23 and the payload is 65 66.
		int last = plain.Count - 1;
		while (last >= 0 && plain[last] == 0)
		{
			last--;
		}
		// A buffer of only zero bytes has no content-type byte and is reported as an unexpected
		// message.
		if (last < 0)
		{
			return Tls13Error.UnexpectedMessage(StringLookup.GetString(54060));
		}
		Segment<byte> content = plain.Slice(0, last + 1);
		AlertLevel innerType = (AlertLevel)content[content.Count - 1];
		Tls13Result<UnitValue> check = this.ValidateInnerContentType(innerType);
		Segment<byte> payload = content.Slice(0, content.Count - 1);
		if (check.IsError)
		{
			return check.Error;
		}
		return new RecordDecryptor.DecodedRecord(payload, innerType, true);
	}

	protected virtual Tls13Result<UnitValue> CheckCiphertextLength(ushort length)
	{
		Tls13Result<UnitValue> result;
		// Lengths above TlsConstants.MaxCiphertextLength are rejected as record overflow before
		// any body bytes are awaited.
		if (length > TlsConstants.MaxCiphertextLength)
		{
			result = Tls13Error.RecordOverflow(StringLookup.GetString(54170));
		}
		else
		{
			result = UnitValue.Instance;
		}
		return result;
	}

	protected virtual Tls13Result<UnitValue> ValidateInnerContentType(AlertLevel contentType)
	{
		Tls13Result<UnitValue> result;
		// Accepts only the types that TlsValues.IsKnownContentType recognises. DecodeCore applies
		// the same check to the outer header byte.
		if (TlsValues.IsKnownContentType(contentType))
		{
			result = UnitValue.Instance;
		}
		else
		{
			result = Tls13Error.UnexpectedMessage(StringLookup.GetString(56346));
		}
		return result;
	}

	private Tls13Result<HandshakeParameters> DecodeCore(Segment<byte> input, Option<RecordHeader> header, Option<IPayloadHandler> handler, ISequencedWriter sequence)
	{
		// Input shorter than a header yields PartialHeader, with the whole input as the remainder,
		// so the caller can retry once more bytes arrive.
		if (input.Count < TlsConstants.RecordHeaderLength)
		{
			return new HandshakeParameters(HandshakeStatus.PartialHeader, Segment<byte>.Empty, Segment<byte>.Empty, input, default(AlertLevel), null, Option<RecordHeader>.Empty, 0);
		}
		RecordHeader recordHeader;
		// A header passed in, such as one from an earlier PartialBody result, is reused as is, and
		// its type and length checks are not repeated.
		if (!header.IsNone)
		{
			recordHeader = header.GetValue();
		}
		else
		{
			// Header layout is one content-type byte, then a big-endian 16-bit version, then a
			// big-endian 16-bit body length.
			BinaryBuffer reader = new BinaryBuffer(input);
			AlertLevel contentType = (AlertLevel)reader.ReadByte();
			Tls13Result<UnitValue> typeCheck = this.ValidateInnerContentType(contentType);
			if (typeCheck.IsError)
			{
				return typeCheck.Error;
			}
			NamedGroup version = (NamedGroup)reader.ReadUInt16BigEndian();
			ushort length = reader.ReadUInt16BigEndian();
			Tls13Result<UnitValue> lengthCheck = this.CheckCiphertextLength(length);
			if (lengthCheck.IsError)
			{
				return lengthCheck.Error;
			}
			recordHeader = new RecordHeader(contentType, version, length);
		}
		Segment<byte> remaining = input.Slice(TlsConstants.RecordHeaderLength);
		// PartialBody reports how many bytes are still missing. For example, a header length of
		// 100 with 60 body bytes present gives 40.
		if (remaining.Count < recordHeader.Length)
		{
			int missing = recordHeader.Length - remaining.Count;
			return new HandshakeParameters(HandshakeStatus.PartialBody, Segment<byte>.Empty, Segment<byte>.Empty, input, recordHeader.ContentType, null, recordHeader, missing);
		}
		// Each of the following steps runs only if the previous one succeeded, and the first error
		// becomes the result.
		Tls13Result<RecordDecryptor.DecodedRecord> decoded = this.DecryptOrPass(remaining.Slice(0, recordHeader.Length), handler, sequence, recordHeader.ContentType);
		Tls13Result<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>> lengthChecked = MonadExtensions.Bind2<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord, PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>>(
			decoded,
			record => RecordDecryptor.CheckPlainTextLength(record),
			(record, checkedRecord) => new PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>(record, checkedRecord));
		Tls13Result<PairOne<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>, RecordDecryptor.DecodedRecord>> contentChecked = MonadExtensions.Bind2<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>, RecordDecryptor.DecodedRecord, PairOne<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>, RecordDecryptor.DecodedRecord>>(
			lengthChecked,
			pair => RecordDecryptor.CheckNotEmpty(pair.RightValue),
			(pair, checkedRecord) => new PairOne<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>, RecordDecryptor.DecodedRecord>(pair, checkedRecord));
		// The bytes after this record's body become the remainder returned to the caller.
		Tls13Result<PairOne<PairOne<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>, RecordDecryptor.DecodedRecord>, Segment<byte>>> withRemainder = MonadExtensions.Select<PairOne<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>, RecordDecryptor.DecodedRecord>, PairOne<PairOne<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>, RecordDecryptor.DecodedRecord>, Segment<byte>>>(
			contentChecked,
			bond => new PairOne<PairOne<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>, RecordDecryptor.DecodedRecord>, Segment<byte>>(bond, remaining.Slice(recordHeader.Length)));
		Tls13Result<HandshakeParameters> result = MonadExtensions.Bind2<PairOne<PairOne<PairOne<RecordDecryptor.DecodedRecord, RecordDecryptor.DecodedRecord>, RecordDecryptor.DecodedRecord>, Segment<byte>>, HandshakeParameters, HandshakeParameters>(
			withRemainder,
			link => RecordDecryptor.CreateParameters(link.LeftValue.RightValue, recordHeader, link.RightValue, input.Slice(0, TlsConstants.RecordHeaderLength + link.LeftValue.RightValue.Payload.Count)),
			(link, parameters) => parameters);
		// The read counter moves only for completed records other than ChangeCipherSpec, which are
		// never decrypted with a sequence. Error results and partial results leave the counter
		// unchanged.
		if (result.HasValue && result.Value.MessageType != AlertLevel.ChangeCipherSpec)
		{
			sequence.NextReadSequence();
		}
		return result;
	}

	private static Tls13Result<HandshakeParameters> CreateParameters(RecordDecryptor.DecodedRecord record, RecordHeader header, Segment<byte> rest, Segment<byte> raw)
	{
		HandshakeParameters parameters = new HandshakeParameters(HandshakeStatus.Completed, raw, record.Payload, rest, record.ContentType, new bool?(record.IsPadded), header, 0);
		return parameters;
	}

	private static Tls13Result<RecordDecryptor.DecodedRecord> CheckNotEmpty(RecordDecryptor.DecodedRecord record)
	{
		// Empty payloads are accepted for other content types, such as ApplicationData, but not
		// for Alert or Handshake.
		if (record.Payload.IsEmpty && (record.ContentType == AlertLevel.Alert || record.ContentType == AlertLevel.Handshake))
		{
			return Tls13Error.UnexpectedMessage(StringLookup.GetString(56535));
		}
		return record;
	}

	private static Tls13Result<RecordDecryptor.DecodedRecord> CheckPlainTextLength(RecordDecryptor.DecodedRecord record)
	{
		// Applied to the decoded payload, after the padding and the inner type byte have been
		// removed.
		if (record.Payload.Count > TlsConstants.MaxPlaintextLength)
		{
			return Tls13Error.RecordOverflow(StringLookup.GetString(56487));
		}
		return record;
	}
}
