using System;
using Rebex.Net;

/// <summary>
/// Common base for encryptors.
/// </summary>
internal abstract class CompressingCipherBase : MacPacketCipherBase
{
    #region Fields – read-only

    /// <summary>
    /// Stays null when no compression level is given; MarkFinalBlock then has no effect.
    /// </summary>
    private readonly DeflateCompressor compressor;
    #endregion


    #region Fields

    /// <summary>
    /// Compression starts only after MarkFinalBlock, and is inherited from the previous encryptor
    /// so a rekey does not reset it.
    /// </summary>
    private bool compressionActive;

    /// <summary>
    /// The zlib header is sent only once per compressor, in the first compressed packet.
    /// </summary>
    private bool headerWritten;

    #endregion


    #region Constructors / Destructor

    /// <summary>
    /// Initializes new instance.
    /// </summary>
    public CompressingCipherBase(PacketCipher baseStream, IHashAlgorithm hash, int? compressionLevel) : base(baseStream, hash)
    {
        if (compressionLevel != null)
        {
            compressor = new DeflateCompressor(compressionLevel.Value);

            if (baseStream is CompressingCipherBase previous)
            {
                // The compression state already switched on for the previous encryptor applies to
                // this one too, but the new compressor starts with an empty dictionary.
                compressionActive = previous.compressionActive;
            }
        }
    }

    #endregion


    #region Methods – overridden

    /// <exclude/>
    /// <summary>
    /// Gets the required block size.
    /// </summary>
    public override int BlockSize => 0; // no restriction

    /// <exclude/>
    /// <summary>
    /// Enables compression for subsequent packets, if configured.
    /// </summary>
    public override void MarkFinalBlock()
    {
        if (compressor != null)
        {
            compressionActive = true;
        }
    }

    /// <exclude/>
    /// <summary>
    /// Please, don't call.
    /// </summary>
    public override int BeginPacket(byte[] buffer) => throw new NotSupportedException();

    /// <exclude/>
    /// <summary>
    /// Please, don't call.
    /// </summary>
    public override int ReadPacketLength(byte[] buffer) => throw new NotSupportedException();

    /// <exclude/>
    /// <summary>
    /// Please, don't call.
    /// </summary>
    public override int DecryptPacket(byte[] buffer, out byte[] dest) => throw new NotSupportedException();

    #endregion


    #region Methods – protected

    /// <exclude/>
    /// <summary>
    /// Places the (optionally compressed) packet data at offset 5 of the destination buffer
    /// without applying MAC. Returns the size of the placed data.
    /// </summary>
    protected int CompressPacket(byte[] data, int dataSize, byte[] dest)
    {
        if (compressionActive)
        {
            // A flush makes each packet's compressed data complete on its own, so the peer can
            // inflate it right away.
            return Compress(data, dataSize, dest, ReadOptions.Flush);
        }

        // Offset 5 leaves room for the 4-byte length and the padding-length byte.
        Array.Copy(data, 0, dest, 5, dataSize);

        return dataSize;
    }

    /// <summary>
    /// Compresses the packet data into the destination buffer.
    /// </summary>
    private int Compress(byte[] data, int dataSize, byte[] dest, ReadOptions flush)
    {
        try
        {
            compressor.SetInput(data, 0, dataSize, flush);

            if (headerWritten == false)
            {
                // These two bytes are the standard zlib header for default compression, written
                // before the first deflate output.
                dest[5] = 0x78;
                dest[6] = 0x9C;
                dataSize = compressor.Deflate(dest, 7, dest.Length - 7);
                // Counts the two header bytes in the returned size.
                dataSize += 2;
                headerWritten = true;
            }
            else
            {
                dataSize = compressor.Deflate(dest, 5, dest.Length - 5);
            }

            // A status other than NeedsInput means the output space in dest ran out before all input
            // was compressed.
            if (compressor.State != CompressionState.NeedsInput)
            {
                throw new SshException(SshDisconnectReason.CompressionError, StringLookup.GetString(22121), new InvalidOperationException(StringLookup.GetString(22027)));
            }
        }
        catch (Exception e)
        {
            throw new SshException(SshDisconnectReason.CompressionError, StringLookup.GetString(22121), e);
        }

        return dataSize;
    }

    #endregion

}
