using System;

/// <summary>
/// Data paired with the cipher suite it belongs to.
/// </summary>
internal class CipherInfo
{
    [FieldOnly]
    private Segment<byte> mData;
    private CipherSuite mAlgorithm;

    /// <summary>
    /// Creates the info.
    /// </summary>
    /// <param name="data">Data.</param>
    /// <param name="algorithm">Cipher suite.</param>
    /// <exception cref="ArgumentException"><paramref name="algorithm"/> is not set.</exception>
    public CipherInfo(Segment<byte> data, CipherSuite algorithm)
    {
        // Zero counts as no suite set; Data is not checked and may be unset.
        if (algorithm == 0)
        {
            throw new ArgumentException(StringLookup.GetString(61150));
        }
        Algorithm = algorithm;
        mData = data;
    }

    public Segment<byte> Data
    {
        get { return mData; }
    }

    public CipherSuite Algorithm
    {
        get { return mAlgorithm; }
        private set { mAlgorithm = value; }
    }
}
