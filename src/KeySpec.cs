/*
 * Validates and holds an unchangeable key specification: a name, a mode, an algorithm name and a
 * key algorithm id, plus a codec derived from the mode through CurveTables.GetCanonical. The
 * constructor checks every argument before it assigns anything.
 */
using System;
using Rebex.Security.Cryptography;

internal class KeySpec {
    private string name;
    private ErrorCode2 mode;
    private ErrorCode2 codec;
    private AlgorithmName algorithmName;
    private AsymmetricKeyAlgorithmId keyAlgorithm;

    public KeySpec(string keyName, ErrorCode2 keyMode, AlgorithmName algorithm, AsymmetricKeyAlgorithmId keyAlgorithmId) {
        if (algorithm == null)
            { throw new ArgumentNullException(StringLookup.GetString(88481)); }
        if (string.IsNullOrEmpty(keyName))
            { throw new ArgumentException(StringLookup.GetString(58621)); }
        // A default mode is accepted only for the BaseTen or BaseEleven algorithm names, which are
        // matched by FullName through AlgorithmName.Equals.
        if (keyMode == default(ErrorCode2) && !IsModeOptional(algorithm))
            { throw new ArgumentException(StringLookup.GetString(88653)); }
        // Enum.IsDefined rejects numeric values cast to the enum type that match no named member.
        if (!Enum.IsDefined(typeof (AsymmetricKeyAlgorithmId), keyAlgorithmId))
            { throw new ArgumentException(StringLookup.GetString(88640)); }
        Name = keyName;
        Mode = keyMode;
        AlgorithmName = algorithm;
        KeyAlgorithm = keyAlgorithmId;
        // The codec is derived from the mode as passed in, including the default mode that is
        // allowed for the optional cases.
        Codec = CurveTables.GetCanonical(keyMode);
    }

    private static bool IsModeOptional(AlgorithmName algorithm) {
        return algorithm.Equals(AlgorithmName.BaseTen) || algorithm.Equals(AlgorithmName.BaseEleven);
    }

    public string Name {
        get { return name; }
        private set { name = value; }
    }

    public ErrorCode2 Mode {
        get { return mode; }
        private set { mode = value; }
    }

    public ErrorCode2 Codec {
        get { return codec; }
        private set { codec = value; }
    }

    public AlgorithmName AlgorithmName {
        get { return algorithmName; }
        private set { algorithmName = value; }
    }

    public AsymmetricKeyAlgorithmId KeyAlgorithm {
        get { return keyAlgorithm; }
        private set { keyAlgorithm = value; }
    }

    public override string ToString() {
        return StringUtilities.Format(StringLookup.GetString(58053), Name);
    }
}
