/// <summary>
/// Holds a certificate's validity period as two time values, read back as DateTime. The
/// two-argument constructor builds it for encoding. The empty constructor leaves both fields null
/// so the decoder can fill them through AddChild, and Close2 then requires both. Accept writes them
/// as a two-item SEQUENCE with the start time first.
/// </summary>
internal class CertificateValidity : Rebex.Security.Cryptography.Asn1.IAsn1Node {
    private TimeValue _notBefore;
    private TimeValue _notAfter;
    internal CertificateValidity() {
    }
    internal CertificateValidity(System.DateTime notBefore, System.DateTime notAfter) {
        _notBefore = new TimeValue(notBefore);
        _notAfter = new TimeValue(notAfter);
    }
    public System.DateTime NotBefore {
        get {
            return _notBefore.ToDateTime();
        }
    }
    public System.DateTime NotAfter {
        get {
            return _notAfter.ToDateTime();
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteTag(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
        Asn1DecodingStream.ValidateTagType(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, constructed);
    }
    Rebex.Security.Cryptography.Asn1.IAsn1Node Rebex.Security.Cryptography.Asn1.IAsn1Node.AddChild(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool constructed, int index) {
        // The child position decides the field: 0 is the start time and 1 the end time, and any
        // further element gets null.
        switch (index) {
        case 0:
            _notBefore = new TimeValue();
            return _notBefore;
        case 1:
            _notAfter = new TimeValue();
            return _notAfter;
        default:
            return null;
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.WriteContent(byte[] buffer, int offset, int count) {
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Close2() {
        // Both times are mandatory, so a validity with fewer than two elements fails here instead
        // of later in NotBefore or NotAfter.
        if (_notBefore == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67525));
        }
        if (_notAfter == null) {
            throw new System.Security.Cryptography.CryptographicException(StringLookup.GetString(67484));
        }
    }
    void Rebex.Security.Cryptography.Asn1.IAsn1Node.Accept(DerWriter writer) {
        Rebex.Security.Cryptography.Asn1.IAsn1Node[] items = new Rebex.Security.Cryptography.Asn1.IAsn1Node[2];
        items[0] = _notBefore;
        items[1] = _notAfter;
        writer.WriteSequenceItems(items);
    }
}
