/*
 * Exception for HTTP failures, carrying an HttpExceptionStatus and, when given, the
 * HttpClientResponse involved. Each non-serialization constructor leads to the four-argument one,
 * which stores the status and derives ErrorKind from it. Status lives in Exception.Data alongside
 * the base properties. The response field is NonSerialized and is null after deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Rebex.Net
{
	[Serializable]
	internal class HttpException : ProxyExceptionBase
	{
		internal const string StatusDataKey = "HttpStatus";
		[NonSerialized]
		private readonly HttpClientResponse _response;
		public HttpExceptionStatus Status
		{
			get
			{
				// A missing or wrongly typed entry reads as UnknownError.
				if (Data[StringLookup.GetString(32480)] is HttpExceptionStatus status)
				{
					return status;
				}
				return HttpExceptionStatus.UnknownError;
			}
			private set
			{
				Data[StringLookup.GetString(32480)] = value;
			}
		}

		public HttpClientResponse Response => _response;

		internal HttpException(string message, HttpExceptionStatus status)
			: this(message, status, null, null)
		{
		}

		internal HttpException(string message, HttpExceptionStatus status, HttpClientResponse response)
			: this(message, status, response, null)
		{
		}

		internal HttpException(string message, HttpExceptionStatus status, Exception innerException)
			: this(message, status, null, innerException)
		{
		}

		internal HttpException(string message, HttpExceptionStatus status, HttpClientResponse response, Exception innerException)
			: base(message, innerException)
		{
			Status = status;
			_response = response;
			ErrorKind = GetErrorKind(status);
		}

		/// <summary>
		/// Maps onto the coarser ErrorCode3. Send and receive failures both become SocketError, and
		/// unlisted statuses such as TrustFailure or NameResolutionFailure become Unknown.
		/// </summary>
		private static ErrorCode3 GetErrorKind(HttpExceptionStatus status)
		{
			switch (status)
			{
			case HttpExceptionStatus.ReceiveFailure:
			case HttpExceptionStatus.SendFailure:
				return ErrorCode3.SocketError;
			case HttpExceptionStatus.RequestCanceled:
				return ErrorCode3.Cancelled;
			case HttpExceptionStatus.ProtocolError:
				return ErrorCode3.ProtocolError;
			case HttpExceptionStatus.ConnectionClosed:
				return ErrorCode3.ConnectionClosed;
			case HttpExceptionStatus.ServerProtocolViolation:
				return ErrorCode3.ProtocolViolation;
			case HttpExceptionStatus.Timeout:
				return ErrorCode3.Timeout;
			case HttpExceptionStatus.UnknownError:
				return ErrorCode3.Unknown;
			default:
				return ErrorCode3.Unknown;
			}
		}

		public HttpException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
