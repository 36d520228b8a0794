/*
 * Represents one revoked-certificate entry, a sequence of serial number, revocation date and
 * optional extensions, plus a wrapper that exposes it with an entry type. When a decoded entry's
 * only extension is a non-critical reason in the expected form, Close2 keeps the reason in
 * pendingReason and drops the collection. The Extensions getter rebuilds the collection on demand,
 * and Accept reads through that getter, so the reason is written back. RevocationEntry reads the
 * date and reason from the wrapped entry and returns null for both when it has none.
 */
using Asn1 = Rebex.Security.Cryptography.Asn1;

public class RevokedCertificate : Rebex.Security.Cryptography.Asn1.IAsn1Node
{
    private const string ReasonCodeOid = "2.5.29.21";

    private IntegerValue serialNumber;

    private TimeValue revocationDate;

    private Rebex.Security.Certificates.CertificateExtensionCollection extensions;

    /// <summary>
    /// Holds the reason while the extension collection is dropped. It is set only by Close2 and is
    /// cleared once the Extensions getter rebuilds the collection.
    /// </summary>
    private SessionState? pendingReason;

    internal RevokedCertificate()
    {
    }

    public RevokedCertificate(byte[] serialNumber, System.DateTime revocationDate, SessionState reason)
    {
        this.serialNumber = new IntegerValue(serialNumber);
        this.revocationDate = new TimeValue(revocationDate);
        extensions = new Rebex.Security.Certificates.CertificateExtensionCollection();
        // The reason is stored as a non-critical extension whose value is the encoded bytes of an
        // EnumeratedNode holding the reason byte.
        extensions.Add(new Rebex.Security.Certificates.CertificateExtension(new Rebex.Security.Cryptography.ObjectIdentifier(StringLookup.GetString(66527)), false, new EnumeratedNode(new byte[1] { (byte)reason }).EncodeToBytes()));
    }

    public RevokedCertificate(int serialNumber, System.DateTime revocationDate, SessionState reason)
        : this(new IntegerValue(serialNumber).Content, revocationDate, reason)
    {
    }

    public byte[] GetSerialNumber()
    {
        return serialNumber.Content;
    }

    public System.DateTime RevocationDate
    {
        get
        {
            return revocationDate.ToDateTime();
        }
    }

    public Rebex.Security.Certificates.CertificateExtensionCollection Extensions
    {
        get
        {
            if (extensions == null)
            {
                extensions = new Rebex.Security.Certificates.CertificateExtensionCollection();
                if (pendingReason.HasValue)
                {
                    // Rebuilds the value by hand as a DER ENUMERATED: tag 10, length 1, then the
                    // reason byte. For reason 1 that gives {10, 1, 1}, the same layout ReadReason
                    // accepts.
                    byte[] array = new byte[3] { 10, 1, (byte)(int)pendingReason.Value };
                    Rebex.Security.Certificates.CertificateExtension item = new Rebex.Security.Certificates.CertificateExtension(StringLookup.GetString(66527), false, array);
                    extensions.Add(item);
                    pendingReason = null;
                }
            }
            return extensions;
        }
    }

    public SessionState GetReason()
    {
        // A kept reason is returned without touching extensions. If no reason can be read,
        // GetValueOrDefault gives the SessionState value 0.
        if (pendingReason.HasValue)
        {
            return pendingReason.Value;
        }
        bool critical;
        SessionState? obj = ReadReason(out critical);
        return obj.GetValueOrDefault();
    }

    private SessionState? ReadReason(out bool critical)
    {
        critical = false;
        if (extensions != null)
        {
            Rebex.Security.Certificates.CertificateExtension certificateExtension = extensions[StringLookup.GetString(66527)];
            if (certificateExtension != null)
            {
                byte[] value = certificateExtension.Value;
                critical = certificateExtension.Critical;
                // Only a three-byte ENUMERATED of length one is understood. Any other value, or a
                // missing extension, yields null with critical false, because a malformed value
                // falls through to the reset below.
                if (value != null && value.Length == 3 && value[0] == 10 && value[1] == 1)
                {
                    return (SessionState)(int)value[2];
                }
            }
            else
            {
                return null;
            }
        }
        critical = false;
        return null;
    }

    void Asn1.IAsn1Node.WriteTag(Asn1.Asn1Type tagType, bool constructed, int index)
    {
        Asn1DecodingStream.ValidateTagType(Asn1.Asn1Type.Sequence, tagType, constructed);
        // Clears the fields so a reused node does not keep values from an earlier entry.
        serialNumber = null;
        revocationDate = null;
        extensions = null;
    }

    Asn1.IAsn1Node Asn1.IAsn1Node.AddChild(Asn1.Asn1Type tagType, bool constructed, int index)
    {
        return index switch
        {
            0 => serialNumber = new IntegerValue(),
            1 => revocationDate = new TimeValue(),
            2 => extensions = new Rebex.Security.Certificates.CertificateExtensionCollection(),
            _ => null,
        };
    }

    void Asn1.IAsn1Node.WriteContent(byte[] data, int offset, int tagLength)
    {
    }

    void Asn1.IAsn1Node.Close2()
    {
        if (serialNumber == null)
        {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(66517));
        }
        if (revocationDate == null)
        {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(66533));
        }
        // With exactly one extension, a readable reason is copied into pendingReason, and the
        // collection is dropped only if that extension is non-critical. A critical reason keeps
        // the decoded collection as well. Any other set of extensions stays untouched.
        if (extensions != null && extensions.Count == 1)
        {
            pendingReason = ReadReason(out var critical);
            if (pendingReason.HasValue && !critical)
            {
                extensions = null;
            }
        }
    }

    void Asn1.IAsn1Node.Accept(DerWriter writer)
    {
        // Reading Extensions first rebuilds a dropped reason, so the field is non-null in the else
        // branch. An entry with no extensions is written as two items only.
        if (Extensions.Count == 0)
        {
            writer.WriteSequenceItems(new Asn1.IAsn1Node[2] { serialNumber, revocationDate });
        }
        else
        {
            writer.WriteSequenceItems(new Asn1.IAsn1Node[3] { serialNumber, revocationDate, extensions });
        }
    }
}

public class RevocationEntry
{
    private RevokedCertificate revokedCertificate;

    private CompressionLevel2 entryType;

    public CompressionLevel2 EntryType
    {
        get
        {
            return entryType;
        }
        private set
        {
            entryType = value;
        }
    }

    public System.Nullable<System.DateTime> OptionalRevocationDate
    {
        get
        {
            if (revokedCertificate != null)
            {
                return new System.Nullable<System.DateTime>(revokedCertificate.RevocationDate);
            }
            return null;
        }
    }

    public System.Nullable<SessionState> OptionalReason
    {
        get
        {
            if (revokedCertificate != null)
            {
                return revokedCertificate.GetReason();
            }
            return null;
        }
    }

    internal RevocationEntry(CompressionLevel2 entryType)
    {
        EntryType = entryType;
    }

    /// <summary>
    /// Entries built from a revoked certificate always carry the Revoked type. The other
    /// constructor leaves both optional values null.
    /// </summary>
    internal RevocationEntry(RevokedCertificate revokedCertificate)
        : this(CompressionLevel2.Revoked)
    {
        this.revokedCertificate = revokedCertificate;
    }
}
