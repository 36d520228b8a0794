using System;
using System.Runtime.Serialization;

namespace Rebex.Net
{
	/// <summary>
	/// A TLS error. An error made with an alert code carries the alert sent to the peer; an error
	/// made for an alert the peer sent is marked AlertReceived so no alert is sent back.
	/// </summary>
	internal class TlsException : ProxyExceptionBase
	{
		private Alert _alert;

		private readonly bool _alertReceived;

		/// <summary>
		/// Gets the alert to send to the peer, or null.
		/// </summary>
		public Alert Alert
		{
			get { return _alert; }
			protected set { _alert = value; }
		}

		/// <summary>
		/// Gets a value indicating whether the error was caused by an alert from the peer.
		/// </summary>
		public bool AlertReceived
		{
			get { return _alertReceived; }
		}

		public TlsException(string message)
			: this(message, (Exception)null)
		{
		}

		public TlsException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public TlsException(AlertCode alert)
			: this(TlsAlertLevel.Fatal, alert, GetAlertMessage(alert, false), null)
		{
		}

		public TlsException(AlertCode alert, string message)
			: this(TlsAlertLevel.Fatal, alert, message, null)
		{
		}

		public TlsException(AlertCode alert, Exception innerException)
			: this(TlsAlertLevel.Fatal, alert, GetAlertMessage(alert, false), innerException)
		{
		}

		public TlsException(TlsAlertLevel level, AlertCode alert, string message, Exception innerException)
			: base(message, innerException)
		{
			_alert = new Alert((byte)level, (byte)alert);
		}

		public TlsException(bool alertReceived, string message)
			: base(message)
		{
			_alertReceived = alertReceived;
		}

		protected TlsException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Sets the kind of problem reported by ErrorKind.
		/// </summary>
		public void SetProblemType(ErrorCode3 kind)
		{
			ErrorKind = kind;
		}

		/// <summary>
		/// Gets the text describing an alert.
		/// </summary>
		public static string GetAlertMessage(AlertCode alert, bool received)
		{
			return TlsValues.GetAlertDescriptionText(alert);
		}
	}
}
