/// <summary>
/// Checks made before the Windows CNG (bcrypt.dll) functions are called.
/// </summary>
internal static class PlatformChecks
{
	/// <summary>
	/// True when CNG with its elliptic-curve algorithms is there: Windows Vista and later.
	/// </summary>
	public static bool IsSupported()
	{
		return CoreUtilities.IsWindowsVistaOrLater;
	}

	/// <summary>
	/// True when both buffers are empty, so a native transform has nothing to read and no room to
	/// write.
	/// </summary>
	public static bool IsEmptyTransform(byte[] input, byte[] output)
	{
		return input.Length == 0 && output.Length == 0;
	}
}
