/*
 * Exception for TLS failures that can carry an optional pair of alert values, which it turns into
 * an Alert object. Every public constructor chains into the three-argument one, and that
 * constructor is the only place where Alerts and Alert are set. The static helpers build or reuse
 * instances and fall back to a looked-up default message.
 */
using System;
using System.Runtime.Serialization;
using Rebex.Net;

#pragma warning disable 1591

/// <summary>
/// TLS exception that may carry alert data; without it Alert stays null.
/// </summary>
internal class AlertException : TlsException
{
	private Option<CipherSpec2> m_fragments;

	public AlertException()
		: this(Option<CipherSpec2>.Empty)
	{
	}

	public AlertException(Option<CipherSpec2> alerts)
		: this(String.Empty, null, alerts)
	{
	}

	public AlertException(String message)
		: this(message, Option<CipherSpec2>.Empty)
	{
	}

	public AlertException(String message, Option<CipherSpec2> alerts)
		: this(message, null, alerts)
	{
	}

	public AlertException(String message, Exception inner)
		: this(message, inner, Option<CipherSpec2>.Empty)
	{
	}

	public AlertException(String message, Exception inner, Option<CipherSpec2> alerts)
		: base(message, inner)
	{
		// A null Option is replaced by Empty, so the Match call below never runs on null.
		Alerts = alerts ?? Option<CipherSpec2>.Empty;
		// set alert
		this.Alert = Alerts.Match<Alert>(
			(x) => new Alert((byte)x.First, (byte)x.Second), // alert info carried by the fragment
			() => null); // fragment was not provided
	}

	protected AlertException(SerializationInfo info, StreamingContext context) : base(info, context)
	{
	}

	/// <summary>
	/// The base class reports None, and derived exceptions override this to name their own kind.
	/// </summary>
	public virtual PaddingMode2 AlertKind
	{
		get { return PaddingMode2.None; }
	}

	public Option<CipherSpec2> Alerts
	{
		get { return m_fragments; }
		private set { m_fragments = value; }
	}

	public static AlertException Create(string message, Exception inner)
	{
		// A null or empty message falls back to the same default text that Wrap and FromException
		// use.
		string text = string.IsNullOrEmpty(message) ? StringLookup.GetString(58953) : message;
		return new AlertException(text, inner);
	}

	public static AlertException Wrap(Exception inner)
	{
		return Create(StringLookup.GetString(58953), inner);
	}

	/// <summary>
	/// An AlertException is returned as the same instance. Any other exception is wrapped with the
	/// default message and no alert.
	/// </summary>
	public static AlertException FromException(Exception ex)
	{
		AlertException alert = ex as AlertException;
		if (alert != null)
			return alert;

		return new AlertException(StringLookup.GetString(58953), ex);
	}
}
