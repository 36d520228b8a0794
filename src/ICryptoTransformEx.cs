/*
 * Extends ICryptoTransform with nonce and associated-data setters, plus a final-block overload
 * that writes into a caller buffer and returns an int.
 */
using System;
using System.Security.Cryptography;

internal interface ICryptoTransformEx : ICryptoTransform, IDisposable
{
	void SetNonce(byte[] nonce);

	void SetAssociatedData(byte[] data);

	int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);
}
