/*
 * Holds the settings for one connection: an EntryState, a TimeoutSet and the accepted NamedGroup
 * values. The main constructor checks them once, and the properties have private setters, so they
 * cannot change afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class Tls13Configuration
{
    /// <summary>
    /// Uses TimeoutSet.Infinite and a sequence holding only NamedGroup.Tls13, so these defaults
    /// pass the check in the main constructor.
    /// </summary>
    public Tls13Configuration(EntryState connection) : this(connection, TimeoutSet.Infinite, new[] { NamedGroup.Tls13 })
    {
    }

    public Tls13Configuration(EntryState connection, TimeoutSet cryptoProvider) : this(connection, cryptoProvider, new[] { NamedGroup.Tls13 })
    {
    }

    public Tls13Configuration(EntryState connection, TimeoutSet cryptoProvider, IEnumerable<NamedGroup> supportedVersions)
    {
        if (cryptoProvider == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57018));
        }

        if (connection == default(EntryState))
        {
            throw new ArgumentException(StringLookup.GetString(65015));
        }

        // The sequence must contain NamedGroup.Tls13. It is enumerated here and then stored as
        // passed, not copied.
        if (!supportedVersions.Any(s => s == NamedGroup.Tls13))
        {
            throw new ArgumentException(StringLookup.GetString(57009));
        }

        this.Connection        = connection;
        this.Timeouts          = cryptoProvider;
        this.SupportedVersions = supportedVersions;
    }

    public TimeoutSet Timeouts { get; private set; }

    public IEnumerable<NamedGroup> SupportedVersions { get; private set; }

    public EntryState Connection { get; private set; }
}
