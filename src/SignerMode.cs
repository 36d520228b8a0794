/// <summary>
/// What a CMS signer's certificate is being checked for.
/// </summary>
internal enum SignerMode
{
	Verifying = 0,
	Signing = 1,
	Countersignature = 2,
}
