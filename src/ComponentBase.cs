/// <summary>
/// The record-level operations shared by the TLS 1.3 encryptor and decryptor.
/// </summary>
internal interface ComponentBase
{
	ByteCount TagSize { get; }

	BinaryBuffer CreateHeaderBuffer();

	void SetAdditionalData(AeadAdditionalData2 additionalData);

	void Process(Segment<byte> input, Segment<byte> output);
}
