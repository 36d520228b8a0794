/*
 * Holds the update window for a certificate revocation list, defaulting to the current local
 * minute through seven days later. Both setters reject dates before 1970 in UTC. The order of the
 * two times is checked only in CertificateIssuer.IssueRevocationList.
 */
using System;
using Rebex.Security.Certificates;

/// <summary>
/// Defines the update times of a certificate revocation list (CRL).
/// </summary>
class RevocationListOptions
{
    DateTime thisUpdate;
    DateTime nextUpdate;

    public RevocationListOptions()
    {
        DateTime now = DateTime.Now;
        // Seconds are dropped. For example, 09:15:40 becomes 09:15:00, and NextUpdate defaults to
        // 09:15:00 seven days later.
        this.thisUpdate = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        this.nextUpdate = this.thisUpdate.AddDays(7);
    }

    public DateTime ThisUpdate
    {
        get { return this.thisUpdate; }
        set
        {
            // The 1970 check uses the UTC form, but the value is stored with its original Kind.
            DateTime ts = value.ToUniversalTime();
            if (ts.Year < 1970)
                throw new ArgumentException("ThisUpdate must be since 1970.", "value");

            this.thisUpdate = value;
        }
    }

    public DateTime NextUpdate
    {
        get { return this.nextUpdate; }
        set
        {
            DateTime ts = value.ToUniversalTime();
            if (ts.Year < 1970)
                throw new ArgumentException("NextUpdate must be since 1970.", "value");

            this.nextUpdate = value;
        }
    }
}
