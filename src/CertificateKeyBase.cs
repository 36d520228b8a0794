using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using Rebex.Security.Certificates;

/// <summary>
/// Abstract base for keys taken from a certificate; it keeps a delegate instead of fixed CSP
/// parameters, so the parameters are produced on demand each time they are asked for.
/// </summary>
internal abstract class CertificateKeyBase : CryptoKeyBase
{
    private const int CERT_KEY_PROV_INFO_PROP_ID = 2;

    /// <summary>
    /// Called on every GetCspParameters call, so changes to the source are seen; it must not be
    /// null or return null.
    /// </summary>
    private readonly Func<CspParameters> keyContainer;

    protected CertificateKeyBase(Func<CspParameters> keyContainer)
      : base()
    {
      this.keyContainer = keyContainer;
    }

    public override CspParameters GetCspParameters()
    {
      CspParameters cspParameters = keyContainer();

      string container = cspParameters.KeyContainerName;
      // A null container name means no CSP container describes the key, and callers get null
      // rather than parameters.
      if (container == null)
        return null;

      // Clone to be safe from subsequent modifications.
      CspParameters keyContainerName =
        new CspParameters(cspParameters.ProviderType,
                          cspParameters.ProviderName,
                          cspParameters.KeyContainerName);

      // The constructor only takes type, name and container, so KeyNumber and Flags must be copied
      // separately or the copy would have default values.
      keyContainerName.KeyNumber = cspParameters.KeyNumber;
      keyContainerName.Flags = cspParameters.Flags;

      return keyContainerName;
    }

    [SecuritySafeCritical]
    public static CspParameters ReadCspParameters(Certificate certificate, bool throwOnFailure)
    {
      IntPtr handle = certificate.Handle;
      int cbLen = 0;
      // First of two calls: passing a null buffer only asks for the property size, returned in
      // cbLen; the second call fills a buffer of that size.
      if (FeatureFlags.CertGetCertificateContextProperty(handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, out cbLen) == 0)
      {
        if (!throwOnFailure)
          return null;

        throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(85946), new object[] { Marshal.GetLastWin32Error() }));
      }

      // Disposed in the finally block, so the native memory is released whether the method returns
      // a result, returns null or throws.
      NativeBuffer pHglobal = new NativeBuffer(cbLen);
      try
      {
        if (FeatureFlags.CertGetCertificateContextProperty(handle, CERT_KEY_PROV_INFO_PROP_ID, pHglobal.GetPointer(), out cbLen) == 0)
        {
          if (!throwOnFailure)
            return null;

          throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(85946), new object[] { Marshal.GetLastWin32Error() }));
        }

        FeatureFlags.CryptKeyProvInfo keyProvInfo =
          (FeatureFlags.CryptKeyProvInfo) Marshal.PtrToStructure(pHglobal.GetPointer(), typeof (FeatureFlags.CryptKeyProvInfo));

        CspParameters cspParameters = new CspParameters();
        cspParameters.ProviderName = keyProvInfo.ProvName;
        cspParameters.KeyContainerName = keyProvInfo.ContainerName;
        cspParameters.ProviderType = keyProvInfo.ProvType;
        cspParameters.KeyNumber = keyProvInfo.KeySpec;
        // UseExistingKey makes later opens fail instead of creating a new key when the container
        // is missing.
        cspParameters.Flags = CspProviderFlags.UseExistingKey;

        // Bit 32 of the stored flags maps to UseMachineKeyStore; SetKeyProviderInfo writes the
        // same bit back, so the setting round-trips.
        if ((keyProvInfo.Flags & 32u) != 0u)
          cspParameters.Flags |= CspProviderFlags.UseMachineKeyStore;

        return cspParameters;
      }
      finally
      {
        if (pHglobal != null) ((IDisposable) pHglobal).Dispose();
      }
    }

    [SecuritySafeCritical]
    public static void EnsureKeyContainer(CspParameters containerParams, bool throwOnFailure)
    {
      // With ProviderType 0 the method opens and deletes the container if it exists, and does
      // nothing if it does not.
      if (containerParams.ProviderType == 0)
      {
        if (!CspKey.KeyContainerExists(containerParams))
          return;

        using (CspKey key = CspKey.OpenKeyContainer(containerParams, true, throwOnFailure))
        {
          key.DeleteKeyContainer(true, throwOnFailure);
        }
        return;
      }

      // Starts from flags 80 and adds bit 32 for the machine store, matching the bit used when
      // reading and writing provider info.
      uint dwFlags = 80u;
      if ((containerParams.Flags & CspProviderFlags.UseMachineKeyStore) != 0)
        dwFlags |= 32u;

      IntPtr phProv;
      if (FeatureFlags.CryptAcquireContext(out phProv, containerParams.KeyContainerName, containerParams.ProviderName, containerParams.ProviderType, dwFlags) != 0)
        return;

      int lastWin32Error = Marshal.GetLastWin32Error();

      // This one error code ends the method quietly, as if the call had succeeded.
      if (lastWin32Error == -2146893802)
        return;

      // Any other failure is thrown only when throwOnFailure is set; otherwise the method returns
      // without a signal.
      if (throwOnFailure)
        throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84045), new object[] { lastWin32Error }));
    }

    [SecuritySafeCritical]
    public static CertificateKeyBase OpenPrivateKey(Certificate certificate, bool silent, bool throwOnFailure, out int errorCode)
    {
      // The holder lets the key's delegate read CSP parameters from the certificate lazily; it
      // passes throwOnFailure true, so the getter throws on failure.
      CertificateHolder holder = new CertificateHolder();
      holder.Certificate = certificate;
      errorCode = 0;

      // Flag 64 is added when silent is set, and flag 65536 is added on OS major version 6 or
      // later.
      uint dwFlags = 0u;
      if (silent)
        dwFlags |= 64u;
      if (Environment.OSVersion.Version.Major >= 6)
        dwFlags |= 65536u;

      IntPtr keyHandle;
      int keySpec;
      int callerFreeProv;
      if (FeatureFlags.CryptAcquireCertificatePrivateKey(holder.Certificate.Handle, dwFlags, IntPtr.Zero, out keyHandle, out keySpec, out callerFreeProv) == 0)
      {
        // errorCode is set before the throwOnFailure check, so callers that asked for null still
        // get the code; it stays 0 on success.
        errorCode = Marshal.GetLastWin32Error();
        if (!throwOnFailure)
          return null;

        switch (errorCode)
        {
          case -2146893790:
            throw new CryptographicException(StringLookup.GetString(84068));
          case -2146885621:
            throw new CryptographicException(StringLookup.GetString(83968));
          default:
            throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84183), new object[] { errorCode }));
        }
      }

      Func<CspParameters> cspParametersGetter = new Func<CspParameters>(holder.CreateCspParameters);
      // A nonzero callerFreeProv makes the new key responsible for releasing keyHandle.
      bool ownsHandle = callerFreeProv != 0;
      // keySpec -1 yields a CspKey; any other value yields a CngKeyHandle that keeps keySpec and
      // the certificate's key algorithm.
      if (keySpec == -1)
        return new CspKey(keyHandle, IntPtr.Zero, cspParametersGetter, ownsHandle);
      else
        return new CngKeyHandle(keyHandle, cspParametersGetter, holder.Certificate.KeyAlgorithm, keySpec, ownsHandle);
    }

    [SecuritySafeCritical]
    public static void SetKeyProviderInfo(Certificate certificate, CspParameters container)
    {
      FeatureFlags.CryptKeyProvInfo keyProvInfoInput =
        default(FeatureFlags.CryptKeyProvInfo);

      keyProvInfoInput.ProvName = container.ProviderName;
      keyProvInfoInput.ContainerName = container.KeyContainerName;
      keyProvInfoInput.ProvType = container.ProviderType;
      keyProvInfoInput.KeySpec = container.KeyNumber;
      // Only the machine-store flag is stored; all other CspProviderFlags are dropped.
      keyProvInfoInput.Flags = (container.Flags & CspProviderFlags.UseMachineKeyStore) == 0 ? 0u : 32u;

      // Unlike the other methods, failure here always throws.
      if (FeatureFlags.CertSetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, 0, ref keyProvInfoInput) == 0)
        throw new CryptographicException(StringUtilities.Format(StringLookup.GetString(84115), new object[] { Marshal.GetLastWin32Error() }));
    }

    private sealed class CertificateHolder
    {
      public Certificate Certificate;

      public CspParameters CreateCspParameters()
      {
        return CertificateKeyBase.ReadCspParameters(Certificate, true);
      }
    }
}
