using System;
using IO = System.IO;

internal class GzipFormat
{
	/// <summary>
	/// gzip stream states
	/// </summary>
	internal enum WriteState
	{
		/// <summary>
		/// Order matters: the decoder compares these values to pick the next optional header field.
		/// </summary>
		Header = 0, // fixed 10-byte header
		ExtraLength = 1, // FEXTRA length
		Extra = 2, // FEXTRA data
		FileName = 3, // FNAME decode
		Comment = 4, // FCOMMENT decode
		HeaderCrc = 5, // FHCRC verification

		Body = 6, // deflated content
		Trailer = 7, // CRC32+SIZE
	}
	
	/// <summary>
	/// gzip FLG values
	/// </summary>
	[System.FlagsAttribute]
	internal enum HeaderFlags
	{
		None = 0,
		Text = 1, // FTEXT

		HeaderCrcFlag = 2, // optional CRC16 after the header
		ExtraFlag = 4, // optional extra fields after the header
		FileNameFlag = 8, // optional original file name
		CommentFlag = 16, // optional comment
	}
	
	/// <summary>
	/// result codes
	/// </summary>
	internal enum ResultCode
	{
		Ok = 0,
		StreamEnd = 1,
		NeedDictionary = 2,
		StreamError = 3,
		DataError = 4,
		MemoryError = 5,
		BufferError = 6,
		VersionError = 7,
		Level8 = 8,
		Level9 = 9,
		Level10 = 10,
		Level11 = 11,
		Level12 = 12,
		Level13 = 13,
		Unknown = 255,
	}
	
	// .NET encoding object
	internal static readonly System.Text.Encoding HeaderEncoding = TextEncodings.GetEncodingByName("ISO-8859-1");
	
	// DateTime(1/1/1970)
	internal static readonly System.DateTime UnixEpoch = new System.DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
}
