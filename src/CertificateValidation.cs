/*
 * Checks a peer's certificate chain and reduces the outcome to a single certificate alert.
 * ValidateChain validates the chain and maps any failure status through ToAlertDescription. On the
 * client side it also tests the leaf's usage against a policy through CheckRequirement, and any
 * non-Ok outcome is logged. Two shared verifiers either accept everything or run ValidateChain
 * with no options and no usage check.
 */
using System;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;

internal abstract class CertificateValidation
{
	private CertificateValidation()
	{
	}

	public static readonly ICertificateVerifier NoVerification = new AcceptingVerifier();
	public static readonly ICertificateVerifier StandardValidation = new ValidatingVerifier();

	internal static CertificateAlert ValidateChain(TlsSocket3 socket, string commonName, CertificateChain chain, ValidationOptions options, UsageCheckPolicy policy)
	{
		// When this end is the server, commonName is set to null, so the chain is validated
		// without the caller's name.
		if (socket.SecurityParameters.Entity == KeyUsage.Server)
			commonName = null;

		ValidationResult result = chain.Validate(commonName, options);
		CertificateAlert alert = result.Valid ? CertificateAlert.Ok : ToAlertDescription(result.Status);

		if (socket.SecurityParameters.Entity == KeyUsage.Client && (options & ValidationOptions.IgnoreWrongUsage) == 0)
		{
			Certificate leaf = chain.LeafCertificate;
			if (leaf != null)
			{
				if (!CheckRequirement(leaf, policy))
				{
					// A usage failure becomes the alert only when the chain was otherwise valid,
					// so an earlier alert such as an expiry is kept; either way the result is
					// marked invalid.
					if (result.Valid)
						alert = CertificateAlert.WrongUsage;
					result.Update(false, 16L);
				}
			}
		}

		if (alert != CertificateAlert.Ok)
		{
			ILogWriter log = socket.LogWriter;
			if (log != null && log.Level <= LogLevel.Info)
			{
				log.Write(
					LogLevel.Info,
					typeof(TlsSocket3),
					socket.GetHashCode(),
					StringLookup.GetString(28292),
					StringUtilities.Format(StringLookup.GetString(1879), new object[] { result.Status, result.NativeErrorCode }));
			}
		}

		return alert;
	}

	internal static bool CheckRequirement(Certificate certificate, UsageCheckPolicy policy)
	{
		switch (policy)
		{
			case UsageCheckPolicy.None:
				return true;

			case UsageCheckPolicy.Loose:
				{
					// Under Loose, the enhanced usage list decides when the certificate has one,
					// and the key usage bits decide otherwise.
					bool? enhancedUsage = HasEnhancedUsage(certificate);
					return enhancedUsage.GetValueOrDefault(HasKeyUsage(certificate));
				}

			case UsageCheckPolicy.Strict:
				{
					// Under Strict, key usage must allow signing, encipherment or key agreement,
					// and an enhanced usage list, if present, must contain one of the expected
					// entries.
					if (!HasKeyUsage(certificate))
						return false;

					bool? enhancedUsage = HasEnhancedUsage(certificate);
					if (enhancedUsage.GetValueOrDefault())
						return true;

					return !enhancedUsage.HasValue;
				}

			default:
				throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(1895), (int)policy, StringLookup.GetString(31491));
		}
	}

	private static bool? HasEnhancedUsage(Certificate certificate)
	{
		string[] usage = certificate.GetEnhancedUsage();
		// Null means the certificate has no enhanced usage list, which the policies treat
		// differently from a list without a match.
		if (usage == null)
			return null;

		string[] expected = new string[] { StringLookup.GetString(1813), StringLookup.GetString(1795) };
		return ArrayExtensions.IndexOfAny<string>(usage, expected) >= 0;
	}

	private static bool HasKeyUsage(Certificate certificate)
	{
		KeyUses usage = certificate.GetKeyUsage();
		return (usage & (KeyUses.DigitalSignature | KeyUses.KeyEncipherment | KeyUses.KeyAgreement)) != 0;
	}

	internal static CertificateAlert ToAlertDescription(ValidationStatus status)
	{
		// The tests run in a fixed order and the first match wins; for example, a status with both
		// CnNotMatch and TimeNotValid yields CommonNameMismatch, and WrongUsage alone yields
		// BadCertificate.
		if (status == 0)
			return CertificateAlert.Ok;

		if (((long)status & 65568L) != 0)
			return CertificateAlert.UnknownCa;

		if (((long)status & 4L) != 0)
			return CertificateAlert.CertificateRevoked;

		if ((status & ValidationStatus.UnsupportedSignatureAlgorithm) != 0)
			return CertificateAlert.UnsupportedSignatureAlgorithm;

		if ((status & ValidationStatus.SignatureNotValid) != 0)
			return CertificateAlert.BadCertificate;

		if ((status & ValidationStatus.CnNotMatch) != 0)
			return CertificateAlert.CommonNameMismatch;

		if ((status & ValidationStatus.TimeNotValid) != 0)
			return CertificateAlert.CertificateExpired;

		if ((status & (ValidationStatus.UnknownError | ValidationStatus.Malformed)) != 0)
			return CertificateAlert.CertificateUnknown;

		if ((status & ValidationStatus.WrongUsage) != 0)
			return CertificateAlert.BadCertificate;

		if ((status & (ValidationStatus.UnknownRev | ValidationStatus.OfflineRev)) != 0)
			return CertificateAlert.RevocationUnknown;

		return CertificateAlert.CertificateUnknown;
	}

	private class AcceptingVerifier : ICertificateVerifier
	{
		public CertificateAlert Verify(TlsSocket3 socket, string commonName, CertificateChain chain)
		{
			return CertificateAlert.Ok;
		}
	}

	private class ValidatingVerifier : ICertificateVerifier
	{
		public CertificateAlert Verify(TlsSocket3 socket, string commonName, CertificateChain chain)
		{
			return CertificateValidation.ValidateChain(socket, commonName, chain, ValidationOptions.None, UsageCheckPolicy.None);
		}
	}
}
