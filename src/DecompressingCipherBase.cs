/*
 * Shared receive-side step that turns a decrypted packet into its payload, either by copying it or
 * by inflating it with a zlib stream kept across packets. Compression is configured at
 * construction but only takes effect after MarkFinalBlock. When compression is configured, a
 * cipher built on a previous decompressing one inherits whether decompression was already active.
 * The array handed back is an internal buffer that later calls reuse and overwrite.
 */
using System;
using Rebex.Net;

/// <exclude/>
/// <summary>
/// Common base for decryptors.
/// </summary>
internal abstract class DecompressingCipherBase : MacPacketCipherBase
{
    #region Fields – read-only

    private readonly Inflater inflater;
    #endregion


    #region Fields

    private bool decompressionActive;

    private byte[] outputBuffer = new byte[0];

    private bool headerSkipped;

    #endregion


    #region Constructors / Destructor

    /// <exclude/>
    /// <summary>
    /// Initializes new instance.
    /// </summary>
    public DecompressingCipherBase(PacketCipher baseStream, IHashAlgorithm hash, bool useCompression) : base(baseStream, hash)
    {
        if (useCompression)
        {
            inflater = new Inflater();

            if (baseStream is DecompressingCipherBase previous)
            {
                decompressionActive = previous.decompressionActive;
            }
        }
    }

    #endregion


    #region Methods – overridden

    /// <exclude/>
    /// <summary>
    /// Enables decompression for subsequent packets, if configured.
    /// </summary>
    public override void MarkFinalBlock()
    {
        if (inflater != null)
        {
            decompressionActive = true;
        }
    }

    #endregion


    #region Methods – protected

    /// <exclude/>
    /// <summary>
    /// Decodes the SSH2 packet data.
    /// </summary>
    protected int DecompressPayload(byte[] data, out byte[] dest, int length)
    {
        if (decompressionActive == false)
        {
            if (outputBuffer.Length < length)
            {
                // The new size rounds up and leaves at least 4096 spare bytes; for example, 100
                // becomes 8192 and 5000 becomes 12288.
                outputBuffer = new byte[(length + 8191) & ~4095];
            }

            Array.Copy(data, 5, outputBuffer, 0, length);
            dest = outputBuffer;
            return length;
        }

        // compressed stream

        int result;
        try
        {
            // The first compressed packet for this instance starts with a 2-byte zlib header, so
            // the header is skipped and its 2 bytes are taken off the length.
            if (!headerSkipped)
            {
                inflater.SetInput(data, 7, length - 2, ReadOptions.NoFlush);
                headerSkipped = true;
            }
            else
            {
                inflater.SetInput(data, 5, length, ReadOptions.NoFlush);
            }

            var count = 0;
            while (true)
            {
                // The loop drains output until the inflater wants more input. An initially empty
                // buffer counts as full at count 0 and grows to 4096 bytes.
                count += inflater.Deflate(outputBuffer, count, outputBuffer.Length - count);

                if (inflater.State == CompressionState.NeedsInput)
                {
                    dest = outputBuffer;
                    result = count;
                    break;
                }

                if (count == outputBuffer.Length)
                {
                    var previousBuffer = outputBuffer;
                    outputBuffer = new byte[(count + 8191) & ~4095];
                    Array.Copy(previousBuffer, 0, outputBuffer, 0, count);
                }
            }
        }
        catch (Exception e)
        {
            // Any exception while inflating is reported as a compression error, with the original
            // exception as its cause.
            throw new SshException(SshDisconnectReason.CompressionError, StringLookup.GetString(22059), e);
        }

        return result;
    }
    #endregion


    #region Methods – overridden

    /// <exclude/>
    /// <summary>
    /// Please, don't call.
    /// </summary>
    public override int EncryptPacket(byte[] data, int dataSize, byte[] dest) => throw new NotSupportedException();

    #endregion
}
