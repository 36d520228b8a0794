/// <summary>
/// One method that turns a byte array input into a byte array result.
/// </summary>
internal interface IHashComputer
{
	byte[] EncryptAndReverse(byte[] data);
}
