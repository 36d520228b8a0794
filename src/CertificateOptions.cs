/*
 * Holds the settings CertificateIssuer reads when building a certificate: serial, subject, key
 * usage, purposes, validity window, extra extensions, IP addresses, email and alternative names,
 * and hash algorithm. Serial and purposes are cloned on the way in and out, while alternative
 * names are stored and returned by reference. Validity defaults to the current local minute
 * through one year later, and KeyUsage defaults to DigitalSignature plus KeyEncipherment. Serial
 * number and subject name start unset and must be assigned before issuing.
 */
using System;
using Rebex;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;

class CertificateOptions
{
    byte[] serialNumber;
    DistinguishedName subjectName;
    KeyUses keyUsage = KeyUses.DigitalSignature | KeyUses.KeyEncipherment;
    String[] purposes = new String[0];
    DateTime notBefore;
    DateTime notAfter;
    CertificateExtensionCollection extensions = new CertificateExtensionCollection();
    SequenceOfNames ipAddresses = new SequenceOfNames();
    String emailAddress;
    String[] alternativeNames;
    Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm;

    public CertificateOptions()
    {
        // Seconds and smaller units are dropped. For example, 14:37:52 becomes 14:37:00, and
        // NotAfter defaults to 14:37:00 on the same date one year later.
        DateTime now = DateTime.Now;
        this.notBefore = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
        this.notAfter = this.notBefore.AddYears(1);
    }

    public byte[] GetSerialNumber()
    {
        if (this.serialNumber == null)
            return null;

        return (byte[])this.serialNumber.Clone();
    }

    public void SetSerialNumber(byte[] a)
    {
        if (a == null)
            throw new ArgumentNullException("value");
        if (a.Length == 0)
            throw new ArgumentException("Serial number must be at least 1 byte long.", "value");

        this.serialNumber = (byte[])a.Clone();
    }

    public void SetSerialNumber(Int32 a)
    {
        // The integer is converted to its IntegerValue content bytes, which then pass the
        // byte-array overload's length check and cloning.
        this.SetSerialNumber(new IntegerValue(a).Content);
    }

    public DistinguishedName SubjectName
    {
        get
        {
            return this.subjectName;
        }
        set
        {
            if (value == null)
                throw new ArgumentNullException("value");

            this.subjectName = value;
        }
    }

    public KeyUses KeyUsage
    {
        get { return this.keyUsage; }
        set { this.keyUsage = value; }
    }

    public String[] GetPurposes()
    {
        return (String[])this.purposes.Clone();
    }

    /// <summary>
    /// null resets to an empty array rather than storing null, so GetPurposes can always clone the
    /// field.
    /// </summary>
    public void SetPurposes(params String[] a)
    {
        if (a == null)
        {
            this.purposes = new String[0];
            return;
        }

        this.purposes = (String[])a.Clone();
    }

    public DateTime NotBefore
    {
        get
        {
            return this.notBefore;
        }
        set
        {
            DateTime ts = value.ToUniversalTime();
            // The 1970 check uses the UTC form, but the value is stored as given, with its
            // original Kind.
            if (ts.Year < 1970)
                throw new ArgumentException("NotBefore must be since 1970.", "value");

            this.notBefore = value;
        }
    }

    public DateTime NotAfter
    {
        get { return this.notAfter; }
        set
        {
            DateTime ts = value.ToUniversalTime();
            if (ts.Year < 1970)
                throw new ArgumentException("NotAfter must be since 1970.", "value");

            this.notAfter = value;
        }
    }

    public CertificateExtensionCollection Extensions
    {
        get { return this.extensions; }
    }

    public SequenceOfNames IpAddresses
    {
        get { return this.ipAddresses; }
    }

    public String EmailAddress
    {
        get { return this.emailAddress; }
        set
        {
            const Int32 ml = 32; // lowest accepted character code
            // null clears the address. Otherwise every character must have a code from 32 through
            // 127.
            if (value != null)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    char ch = value[i];
                    if (ch < ml || ch >= 128)
                    {
                        throw new ArgumentException("Url: contains invalid character '\\x" + i + "'.", "value");
                    }
                }
            }

            this.emailAddress = value;
        }
    }

    public void SetAlternativeNames(params String[] a)
    {
        // An empty array becomes null, so GetAlternativeNames returns null when no names are set.
        // A non-empty array is kept by reference, not copied.
        if (a == null || a.Length == 0)
            a = null;

        this.alternativeNames = a;
    }

    public String[] GetAlternativeNames()
    {
        return this.alternativeNames;
    }

    public HashingAlgorithmId HashAlgorithm
    {
        get
        {
            return this.hashAlgorithm;
        }
        set
        {
            this.hashAlgorithm = value;
        }
    }

    internal SignatureHashAlgorithm? GetSignatureHashAlgorithm()
    {
        var m = this.HashAlgorithm;

        // A HashAlgorithm left at its enum default means no explicit hash and is reported as null.
        // A set value that has no mapping throws instead.
        if (m == default(HashingAlgorithmId))
            return null;

        SignatureHashAlgorithm algorithm = AlgorithmNames.ToSignatureHashAlgorithm(m);
        if (algorithm == SignatureHashAlgorithm.Unsupported)
            throw new InvalidOperationException("Unable to determine signature hash algorithm");

        return algorithm;
    }
}
