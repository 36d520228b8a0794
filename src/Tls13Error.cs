using System;

/// <summary>
/// An error type used with <see cref="Tls13Result{T0}"/> that returns either normal result or an error.
/// </summary>
internal class Tls13Error : IEquatable<Tls13Error>
{
    /// <summary>
    /// Set once and never cleared; IsActive reads it, and it also takes part in equality and
    /// hashing.
    /// </summary>
    private readonly AtomicFlag activeFlag;

    /// <summary>
    /// Initializes a new instance of the <see cref="Tls13Error"/> class.
    /// </summary>
    /// <param name="tlsAlertPayload"/>
    public Tls13Error(CipherSpec2 tlsAlertPayload) : this(tlsAlertPayload, Option<Exception>.Empty)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Tls13Error"/> class.
    /// </summary>
    /// <param name="tlsAlertPayload"/>
    /// <param name="message"/>
    public Tls13Error(CipherSpec2 tlsAlertPayload, string message) : this(tlsAlertPayload, Option<Exception>.Empty, message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Tls13Error"/> class.
    /// </summary>
    /// <param name="tlsAlertPayload"/>
    /// <param name="exception"/>
    /// <param name="message"/>
    public Tls13Error(CipherSpec2 tlsAlertPayload, Option<Exception> exception, string message) : this(tlsAlertPayload, exception, message, false)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Tls13Error"/> class.
    /// </summary>
    /// <param name="tlsAlertPayload"/>
    /// <param name="exception"/>
    public Tls13Error(CipherSpec2 tlsAlertPayload, Option<Exception> exception) : this(tlsAlertPayload, exception, false)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Tls13Error"/> class.
    /// </summary>
    public Tls13Error(Option<CipherSpec2> tlsAlertPayload, Option<Exception> exception, string message, bool allowInvalidAlert)
    {
        // A null Option is treated as none, so Alert and Exception are never null after
        // construction.
        tlsAlertPayload = tlsAlertPayload ?? OptionBase.None<CipherSpec2>();
        exception       = exception ?? OptionBase.None<Exception>();

        this.activeFlag = new AtomicFlag();
        // The flag starts set when the caller allows an invalid alert or the alert is in secondary
        // mode; otherwise only TryComplete can set it later.
        if (allowInvalidAlert || tlsAlertPayload.Match(alert => alert.IsSecondaryMode(), () => false))
        {
            this.activeFlag.TrySet();
        }

        this.Alert     = tlsAlertPayload;
        this.Exception = exception;
        // A null message becomes empty, so Message is never null.
        this.Message   = message ?? string.Empty;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Tls13Error"/> class.
    /// </summary>
    public Tls13Error(Option<CipherSpec2> tlsAlertPayload, Option<Exception> exception, bool allowInvalidAlert) : this(tlsAlertPayload, exception, string.Empty, allowInvalidAlert)
    {
    }

    /// <summary>
    /// Gets a boolean value indicating whether the error's flag is set.
    /// </summary>
    public bool IsActive
    {
        get { return this.activeFlag.IsSet; }
    }

    /// <summary>
    /// Gets an alert that is produced by the TLS protocol handlers.
    /// </summary>
    public Option<CipherSpec2> Alert { get; private set; }

    /// <summary>
    /// Gets value of Exception, if any, that is connected by this error.
    /// </summary>
    public Option<Exception> Exception { get; private set; }

    /// <summary>
    /// Gets the message that describes the error.
    /// </summary>
    public string Message { get; private set; }

    /// <summary>
    /// Determines whether the specified <see cref="Tls13Error"/> is equal to the current <see cref="Tls13Error"/>.
    /// </summary>
    /// <param name="other">
    /// The <see cref="Tls13Error"/> to compare with the current <see cref="Tls13Error"/>.
    /// </param>
    /// <returns>
    /// true if the specified <see cref="Tls13Error"/> is equal to the current <see cref="Tls13Error"/>; otherwise, false.
    /// </returns>
    public bool Equals(Tls13Error other)
    {
        // Two errors are equal only when the flag state, alert, exception and message all match,
        // so completing one error makes it unequal to a copy that was not completed.
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        return this.IsActive == other.IsActive && Equals(this.Alert, other.Alert) && Equals(this.Exception, other.Exception) && Equals(this.Message, other.Message);
    }

    /// <summary>
    /// Sets the error's flag.
    /// </summary>
    public bool TryComplete()
    {
        // Returns true only for the call that actually sets the flag; later calls return false.
        return this.activeFlag.TrySet();
    }

    /// <summary>
    /// Determines whether specified object is equal to the current object.
    /// </summary>
    /// <param name="obj">Object to compare with the current object.</param>
    /// <returns>
    /// true if the specified object is equal to the current object; otherwise, false.
    /// </returns>
    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // An exact type match is required, so a subclass instance is never equal to a base
        // instance.
        if (obj.GetType() != this.GetType()) return false;
        return this.Equals((Tls13Error)obj);
    }

    /// <summary>
    /// Gets a hash code of the current object.
    /// </summary>
    /// <returns>
    /// A hash code of the current object.
    /// </returns>
    public override int GetHashCode()
    {
        unchecked
        {
            // Includes IsActive, so the hash changes once TryComplete succeeds; an error kept in a
            // hashed collection must not be completed while it is there.
            var hashCode = this.IsActive.GetHashCode();
            hashCode = (hashCode * 397) ^ (this.Alert != null ? this.Alert.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (this.Exception != null ? this.Exception.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (this.Message != null ? this.Message.GetHashCode() : 0);
            return hashCode;
        }
    }

    /// <summary>
    /// Gets string representation of the current object.
    /// </summary>
    public override string ToString()
    {
        // An error with no exception shows a fixed placeholder text in place of the exception
        // message.
        return StringUtilities.Format(StringLookup.GetString(56993), new object[] { this.Alert, this.Exception.Match(exception => exception.Message, () => StringLookup.GetString(57186)), this.IsActive, this.Message });
    }

    /// <summary>
    /// Performs alert to <see cref="Tls13Error"/> conversion.
    /// </summary>
    /// <param name="alert"/>
    /// <returns>A <see cref="Tls13Error"/> initialized with its <see cref="Alert"/>.</returns>
    public static implicit operator Tls13Error(CipherSpec2 alert)
    {
        return new Tls13Error(alert);
    }

    /// <summary>
    /// Performs <see cref="System.Exception"/> to <see cref="Tls13Error"/> conversion.
    /// </summary>
    /// <param name="exception"/>
    /// <returns>A <see cref="Tls13Error"/> initialized with its <see cref="Exception"/>.</returns>
    public static implicit operator Tls13Error(Exception exception)
    {
        // Any exception turns into a fatal InternalError alert that keeps the exception, so a
        // throw site can return the exception as the error.
        return new Tls13Error(new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.InternalError), exception);
    }

    /// <summary>
    /// Constructs an internal error out of an exception.
    /// </summary>
    /// <param name="exception"/>
    /// <returns></returns>
    public static Tls13Error InternalErrorFrom(Option<Exception> exception)
    {
        return new Tls13Error(new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.InternalError), exception);
    }

    /// <summary><see cref="AlertCode.IllegalParameter"/> <see cref="Tls13Error"/>.</summary>
    public static Tls13Error IllegalParameter()
    {
        return IllegalParameter(string.Empty);
    }

    /// <summary><see cref="AlertCode.UnexpectedMessage"/> <see cref="Tls13Error"/>.</summary>
    public static Tls13Error UnexpectedMessage()
    {
        return UnexpectedMessage(string.Empty);
    }

    /// <summary><see cref="AlertCode.UnsupportedExtension"/> <see cref="Tls13Error"/>.</summary>
    public static Tls13Error UnsupportedExtension()
    {
        return UnsupportedExtension(string.Empty);
    }

    /// <summary><see cref="AlertCode.DecryptError"/> <see cref="Tls13Error"/>.</summary>
    public static Tls13Error DecryptError()
    {
        return DecryptError(string.Empty);
    }

    /// <summary><see cref="AlertCode.DecryptError"/> <see cref="Tls13Error"/> with a custom <paramref name="message"/>.</summary>
    public static Tls13Error DecryptError(string message)
    {
        return new Tls13Error(new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.DecryptError), Option<Exception>.Empty, message);
    }

    /// <summary><see cref="AlertCode.DecodeError"/> <see cref="Tls13Error"/>.</summary>
    public static Tls13Error DecodeError()
    {
        return DecodeError(string.Empty);
    }

    /// <summary><see cref="AlertCode.DecodeError"/> <see cref="Tls13Error"/> with a custom <paramref name="message"/>.</summary>
    public static Tls13Error DecodeError(string message)
    {
        return new Tls13Error(new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.DecodeError), Option<Exception>.Empty, message);
    }

    /// <summary><see cref="AlertCode.BadCertificate"/> <see cref="Tls13Error"/>.</summary>
    public static Tls13Error BadCertificate()
    {
        return BadCertificate(string.Empty);
    }

    /// <summary><see cref="AlertCode.BadCertificate"/> <see cref="Tls13Error"/> with a custom <paramref name="message"/>.</summary>
    public static Tls13Error BadCertificate(string message)
    {
        return new Tls13Error(new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.BadCertificate), Option<Exception>.Empty, message);
    }

    /// <summary><see cref="AlertCode.BadRecordMac"/> <see cref="Tls13Error"/>.</summary>
    public static Tls13Error BadRecordMac(Option<Exception> exception)
    {
        return new Tls13Error(new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.BadRecordMac), exception);
    }

    /// <summary><see cref="AlertCode.BadRecordMac"/> <see cref="Tls13Error"/>.</summary>
    public static Tls13Error BadRecordMac()
    {
        return BadRecordMac(Option<Exception>.Empty);
    }

    /// <summary><see cref="Tls13Error"/> constructed from an alert description.</summary>
    public static Tls13Error FromAlertDescription(AlertCode description)
    {
        // Always fatal; the warning level cannot be chosen through this factory.
        return new Tls13Error(new CipherSpec2(TlsAlertLevel.Fatal, description), Option<Exception>.Empty);
    }

    /// <summary><see cref="AlertCode.IllegalParameter"/> <see cref="Tls13Error"/> with a custom <paramref name="message"/>.</summary>
    public static Tls13Error IllegalParameter(string message)
    {
        var alert = new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.IllegalParameter);
        return new Tls13Error(alert, message);
    }

    /// <summary><see cref="AlertCode.UnexpectedMessage"/> <see cref="Tls13Error"/> with a custom <paramref name="message"/>.</summary>
    internal static Tls13Error UnexpectedMessage(string message)
    {
        return new Tls13Error(new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.UnexpectedMessage), Option<Exception>.Empty, message);
    }

    /// <summary><see cref="AlertCode.UnsupportedExtension"/> <see cref="Tls13Error"/> with a custom <paramref name="message"/>.</summary>
    public static Tls13Error UnsupportedExtension(string message)
    {
        return new Tls13Error(new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.UnsupportedExtension), Option<Exception>.Empty, message);
    }

    /// <summary><see cref="AlertCode.RecordOverflow"/> <see cref="Tls13Error"/>.</summary>
    public static Tls13Error RecordOverflow()
    {
        return RecordOverflow(string.Empty);
    }

    /// <summary><see cref="AlertCode.RecordOverflow"/> <see cref="Tls13Error"/> with a custom <paramref name="message"/>.</summary>
    public static Tls13Error RecordOverflow(string message)
    {
        var alert = new CipherSpec2(TlsAlertLevel.Fatal, AlertCode.RecordOverflow);
        return new Tls13Error(alert, message);
    }
}
