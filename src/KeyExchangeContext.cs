/*
 * Event arguments for one certificate check. They carry the connection, host, chain and validation
 * options, plus a nullable outcome that a handler may set. Outcome stays null until a decision is
 * made, so a reader can tell "undecided" from a decision. SetOutcomeCode refuses Accept, so
 * acceptance is set only by EnsureDefaultOutcome, and only when nothing else was set.
 * SetOutcomeStatus refuses status 0 and converts a validation status into an alert description.
 */
using System;
using Rebex.Security.Certificates;

internal class KeyExchangeContext : EventArgs
{

    private TlsSocket3 connection;
    private string host;
    private CertificateChain chain;
    private ValidationOptions validationOptions;
    private Nullable<CertificateAlert> outcome;

    public TlsSocket3 Connection
    {
        get
        {
            return connection;
        }

        private set
        {
            connection = value;
        }
    }

    public string Host
    {
        get
        {
            return host;
        }

        private set
        {
            host = value;
        }
    }

    public CertificateChain Chain
    {
        get
        {
            return chain;
        }

        private set
        {
            chain = value;
        }
    }

    /// <summary>
    /// The constructor rejects a null chain, so this reads the leaf directly.
    /// </summary>
    public Certificate Certificate
    {
        get
        {
            return Chain.LeafCertificate;
        }
    }

    public ValidationOptions ValidationOptions
    {
        get
        {
            return validationOptions;
        }

        // The internal setter lets code in this assembly supply options after construction, as
        // ValidationEventArgs does.
        internal set
        {
            validationOptions = value;
        }
    }

    protected Nullable<CertificateAlert> Outcome
    {
        get
        {
            return outcome;
        }

        private set
        {
            outcome = value;
        }
    }

    /// <summary>
    /// Fills Accept only when the outcome is still empty, so an earlier failure is never
    /// overwritten.
    /// </summary>
    public void EnsureDefaultOutcome()
    {
        if (!Outcome.HasValue)
        {
            Outcome = CertificateAlert.Accept;
        }
    }

    public void SetFailureOutcome()
    {
        SetOutcomeCode(CertificateAlert.CertificateUnknown);
    }

    public void SetOutcomeCode(CertificateAlert code)
    {
        if (code == CertificateAlert.Accept)
        {
            // Accept is refused so that a handler can report failures only through this method.
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(1620), code, StringLookup.GetString(1613));
        }

        Outcome = code;
    }

    public void SetOutcomeStatus(ValidationStatus status)
    {
        // Status 0 is refused, since converting it would not express a failure.
        if (status == 0)
        {
            throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(1651), status, StringLookup.GetString(1644));
        }

        Outcome = CertificateValidation.ToAlertDescription(status);
    }

    /// <summary>
    /// Protected, so only subclasses create instances; host is not checked and may be null.
    /// </summary>
    protected KeyExchangeContext(TlsSocket3 connection, string host, CertificateChain chain)
    {
        if (connection == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(26998));
        }

        if (chain == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(1554));
        }

        Connection = connection;
        Host = host;
        Chain = chain;
    }
}
