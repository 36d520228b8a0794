/*
 * Adapts a readable Stream to ByteSource<byte>. A stream that already implements that type is
 * returned as is; any other stream is wrapped in a reader that delivers fixed-size segments.
 */
using System;
using System.IO;

internal static class StreamReaders
{
  public const string NotReadableMessage = "Stream is not readable.";

  public static ByteSource<byte> AsChunkSource(this Stream stream, int chunkSize)
  {
    if (stream == null)
      throw new NullReferenceException(StringLookup.GetString(52177));
    if (!stream.CanRead)
      throw new NotSupportedException(StringLookup.GetString(39920));
    ByteSource<byte> source = stream as ByteSource<byte>;
    if (source == null)
      source = new StreamChunkSource(stream, chunkSize);
    return source;
  }

  private class StreamChunkSource : ByteSource<byte>
  {
    private readonly Stream stream;
    private readonly int chunkSize;

    public StreamChunkSource(Stream stream, int chunkSize)
    {
      this.stream = stream;
      this.chunkSize = chunkSize;
    }

    /// <summary>
    /// Fills the buffer completely before calling handler, so every segment is chunkSize bytes
    /// except the last. With chunkSize 4096 and 10000 bytes, the handler sees 4096, 4096 and 1808.
    /// The same array is reused on each call, so handler must copy any data it keeps. A stream
    /// whose length is an exact multiple of chunkSize ends with a pass that reads 0 and does not
    /// call handler.
    /// </summary>
    public void ForEachSegment(Action<ArraySegment<byte>> handler)
    {
      byte[] numArray = new byte[chunkSize];
      bool flag;
      do
      {
        flag = false;
        int num1 = 0;
        int length = chunkSize;
        int num2 = 0;
        while (length > 0)
        {
          int num3 = stream.Read(numArray, num1, length);
          if (num3 == 0)
          {
            flag = true;
            break;
          }
          num1 += num3;
          length -= num3;
          num2 += num3;
        }
        if (num2 > 0)
          handler(new ArraySegment<byte>(numArray, 0, num2));
      }
      while (!flag);
    }
  }
}
