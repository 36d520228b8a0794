/// <summary>
/// Describes an asymmetric key algorithm with exactly one extra detail, either a key strength or a
/// signature algorithm name, depending on which constructor runs. The strength constructor sets
/// UsesSecurityLevel, clears UsesSignatureAlgorithm and leaves SignatureAlgorithm at its default.
/// The name constructor does the reverse and leaves KeyStrength at its default. Callers should test
/// the matching flag before reading either property, since the other one holds no assigned value.
/// All setters are private, so an instance doesn't change after construction.
/// </summary>
internal class KeyAlgorithmInfo2
{
    private bool usesSignatureAlgorithm;
    private Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId algorithm;
    private NonEmptyText signatureAlgorithm;
    private OptionalLength keyStrength;
    private bool usesSecurityLevel;
    public KeyAlgorithmInfo2(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId algorithm, OptionalLength keyStrength)
    {
        Algorithm = algorithm;
        KeyStrength = keyStrength;
        UsesSecurityLevel = true;
        UsesSignatureAlgorithm = false;
    }
    public KeyAlgorithmInfo2(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId algorithm, NonEmptyText signatureAlgorithm)
    {
        Algorithm = algorithm;
        SignatureAlgorithm = signatureAlgorithm;
        UsesSignatureAlgorithm = true;
        UsesSecurityLevel = false;
    }
    public bool UsesSignatureAlgorithm
    {
        get
        {
            return usesSignatureAlgorithm;
        }
        private set
        {
            usesSignatureAlgorithm = value;
        }
    }
    public Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId Algorithm
    {
        get
        {
            return algorithm;
        }
        private set
        {
            algorithm = value;
        }
    }
    public NonEmptyText SignatureAlgorithm
    {
        get
        {
            return signatureAlgorithm;
        }
        private set
        {
            signatureAlgorithm = value;
        }
    }
    public OptionalLength KeyStrength
    {
        get
        {
            return keyStrength;
        }
        private set
        {
            keyStrength = value;
        }
    }
    public bool UsesSecurityLevel
    {
        get
        {
            return usesSecurityLevel;
        }
        private set
        {
            usesSecurityLevel = value;
        }
    }
}
