/*
 * Holds the settings of a ProtocolHost session: encodings, negotiation switches, algorithm names,
 * a settings buffer and a Diffie-Hellman group pool. The constructor sets its defaults through the
 * public setters, so the encodings pass the same checks as later assignments. It then fills the
 * pool from the prime/generator table. Most properties only store a value, but replacing Buffer or
 * DhGroups also calls the host's ApplyOptionsToAll.
 */
using System;
using System.Text;
using Rebex.Net;
using Rebex.Security.Cryptography;

public class SftpSession : ServerSettings, IPropertyStore
{
    /// <summary>
    /// The owner that is notified through ApplyOptionsToAll when Buffer or DhGroups is replaced.
    /// </summary>
    private readonly ProtocolHost m_host;
    private SshSettings m_buffer;
    /// <summary>
    /// Filled by the constructor with table groups that fit the pool's own size range.
    /// </summary>
    private DiffieHellmanPool m_dhGroups;
    private Encoding m_primaryEncoding;
    private Encoding m_secondaryEncoding;
    private bool m_autoNegotiate;
    private string m_clientVersion;
    private string m_serverVersion;
    private bool m_allowCompression;
    private string m_hostKeyAlgorithm;
    private string m_cipherAlgorithm;
    private string m_macAlgorithm;
    private string m_keyExchangeAlgorithm;
    private bool m_useEncryption;
    private bool m_useIntegrity;
    private bool m_strictMode;
    private bool m_showHiddenFiles;
    private bool m_requireListPermissionForInfo;

    internal SftpSession(ProtocolHost host)
    {
        m_host = host;
        m_buffer = new SshSettings();
        m_dhGroups = new DiffieHellmanPool();

        // Only these defaults are set; the remaining flags and algorithm names stay false or null.
        AutoNegotiate = true;
        // The platform default is kept only when it is single-byte or UTF-8; otherwise UTF-8 is
        // used.
        PrimaryEncoding = IsSupported(TextEncodings.DefaultEncoding) ? TextEncodings.DefaultEncoding : Encoding.UTF8;
        SecondaryEncoding = Encoding.UTF8;
        UseEncryption = true;

        // register the known groups that fit the allowed size range

        DiffieHellmanParameters parameters = default(DiffieHellmanParameters);
        // The table alternates prime and generator, so it must have an even length; each step
        // reads i and i+1.
        byte[][] groups = DhGroupData.Groups;
        int minSize, maxSize;
        m_dhGroups.GetSizeRange(out minSize, out maxSize);

        for (int i = 0; i < groups.Length; i += 2)
        {
            byte[] prime = groups[i];
            byte[] generator = groups[i + 1];
            // Size in bits, e.g. a 256-byte prime gives 2048.
            int size = prime.Length * 8;
            // Groups outside the range from GetSizeRange are skipped.
            if (size >= minSize && size <= maxSize)
            {
                // One parameters value is reused: P and G are overwritten before each store.
                parameters.P = prime;
                parameters.G = generator;
                m_dhGroups.StoreParameters(parameters, size);
            }
        }
    }

    public bool AutoNegotiate
    {
        get { return m_autoNegotiate; }
        set { m_autoNegotiate = value; }
    }

    public string ClientVersion
    {
        get { return m_clientVersion; }
        set { m_clientVersion = value; }
    }

    public string ServerVersion
    {
        get { return m_serverVersion; }
        set { m_serverVersion = value; }
    }

    public bool AllowCompression
    {
        get { return m_allowCompression; }
        set { m_allowCompression = value; }
    }

    public string HostKeyAlgorithm
    {
        get { return m_hostKeyAlgorithm; }
        set { m_hostKeyAlgorithm = value; }
    }

    public string CipherAlgorithm
    {
        get { return m_cipherAlgorithm; }
        set { m_cipherAlgorithm = value; }
    }

    public string MacAlgorithm
    {
        get { return m_macAlgorithm; }
        set { m_macAlgorithm = value; }
    }

    public string KeyExchangeAlgorithm
    {
        get { return m_keyExchangeAlgorithm; }
        set { m_keyExchangeAlgorithm = value; }
    }

    public bool UseEncryption
    {
        get { return m_useEncryption; }
        set { m_useEncryption = value; }
    }

    public bool UseIntegrity
    {
        get { return m_useIntegrity; }
        set { m_useIntegrity = value; }
    }

    public bool StrictMode
    {
        get { return m_strictMode; }
        set { m_strictMode = value; }
    }

    public bool ShowHiddenFiles
    {
        get { return m_showHiddenFiles; }
        set { m_showHiddenFiles = value; }
    }

    public bool RequireListPermissionForInfo
    {
        get { return m_requireListPermissionForInfo; }
        set { m_requireListPermissionForInfo = value; }
    }

    /// <summary>
    /// The setter rejects null and any encoding that is neither single-byte nor UTF-8, keeping the
    /// previous value on failure.
    /// </summary>
    public Encoding PrimaryEncoding
    {
        get { return m_primaryEncoding; }
        set
        {
            if (value == null)
                throw new ArgumentNullException(StringLookup.GetString(26928));

            if (!IsSupported(value))
                throw new NotSupportedException(StringLookup.GetString(115435));

            m_primaryEncoding = value;
        }
    }

    /// <summary>
    /// The single rule used by both encoding setters and the constructor's default choice.
    /// </summary>
    private static bool IsSupported(Encoding encoding)
    {
        return TextEncodings.IsSingleByteEncoding(encoding) || TextEncodings.IsUtf8(encoding);
    }

    /// <summary>
    /// The same checks as PrimaryEncoding apply.
    /// </summary>
    public Encoding SecondaryEncoding
    {
        get { return m_secondaryEncoding; }
        set
        {
            if (value == null)
                throw new ArgumentNullException(StringLookup.GetString(26928));

            if (!IsSupported(value))
                throw new NotSupportedException(StringLookup.GetString(115435));

            m_secondaryEncoding = value;
        }
    }

    /// <summary>
    /// Replacing the object stores it first, then calls ApplyOptionsToAll. Changing members of the
    /// returned object triggers no such call here.
    /// </summary>
    public SshSettings Buffer
    {
        get { return m_buffer; }
        set
        {
            if (value == null)
                throw new ArgumentNullException(StringLookup.GetString(26928));

            m_buffer = value;
            m_host.ApplyOptionsToAll();
        }
    }

    /// <summary>
    /// Like Buffer: a null value throws, and a new pool is stored and then applied through the
    /// host.
    /// </summary>
    public DiffieHellmanPool DhGroups
    {
        get { return m_dhGroups; }
        set
        {
            if (value == null)
                throw new ArgumentNullException(StringLookup.GetString(26928));

            m_dhGroups = value;
            m_host.ApplyOptionsToAll();
        }
    }
}
