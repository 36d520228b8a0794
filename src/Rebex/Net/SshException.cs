using System;

namespace Rebex.Net
{
	/// <summary>
	/// An SSH error. Errors made with a disconnect reason are transport errors: the session sends
	/// that reason to the server before it closes. Errors made with a status only are not.
	/// </summary>
	internal class SshException : Exception
	{
		private readonly SshExceptionStatus _status;

		private readonly SshDisconnectReason _disconnectReason;

		/// <summary>
		/// Gets the status that classifies the error. Errors made with a disconnect reason are
		/// protocol errors; errors made with a message only are unclassifiable.
		/// </summary>
		public SshExceptionStatus Status
		{
			get
			{
				return _status;
			}
		}

		/// <summary>
		/// Gets the reason sent to the server when the connection is closed because of this
		/// error, or None.
		/// </summary>
		public SshDisconnectReason DisconnectReason
		{
			get
			{
				return _disconnectReason;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the error breaks the transport, so the session sends a
		/// disconnect message.
		/// </summary>
		public bool IsTransportError
		{
			get
			{
				return _disconnectReason != SshDisconnectReason.None;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the server already sent its disconnect message,
		/// in which case none is sent back.
		/// </summary>
		public bool DisconnectReceived
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets or sets a code that identifies the kind of problem, or null.
		/// </summary>
		public string Code
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets further details about the error, or null.
		/// </summary>
		public string Detail
		{
			get;
			set;
		}

		public SshException(string message)
			: base(message)
		{
		}

		public SshException(SshExceptionStatus status, string message)
			: base(message)
		{
			_status = status;
		}

		public SshException(string message, Exception innerException, SshExceptionStatus status)
			: base(message, innerException)
		{
			_status = status;
		}

		public SshException(SshDisconnectReason reason, string message)
			: this(reason, message, null)
		{
		}

		public SshException(SshDisconnectReason reason, string message, Exception innerException)
			: base(message, innerException)
		{
			_status = SshExceptionStatus.ProtocolError;
			_disconnectReason = reason;
		}

		/// <summary>
		/// Nothing reads the server information back, so it is not kept.
		/// </summary>
		internal void SetServerInfo(SshServerInfo info)
		{
		}

		/// <summary>
		/// Returns the message followed by the details, if there are any.
		/// </summary>
		public string GetFullMessage()
		{
			if (Detail == null)
			{
				return Message;
			}
			return Message + Environment.NewLine + Detail;
		}
	}
}
