/// <summary>
/// State of a compressor or decompressor: SetInput is accepted only in NeedsInput, Deflate only in
/// HasOutput, and EndStream only in Finished. Running is held while Deflate works.
/// </summary>
internal enum CompressionState
{
	NeedsInput,
	HasOutput,
	Running,
	Finished,
}
