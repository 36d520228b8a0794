/// <summary>
/// Ecb is 0, so it is the default value of an unset field.
/// </summary>
internal enum BlockMode
{
	Ecb,
	Cbc,
	Ctr,
	/// <summary>
	/// Encrypt and Decrypt give the direction of a bcrypt cipher transform (CipherOperationParams accepts
	/// only these two).
	/// </summary>
	Encrypt,
	Decrypt
}
