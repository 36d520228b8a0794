/*
 * Defines the contract for in-place record processing: ProcessRecord rewrites the record in the
 * buffer and returns its new length. Passthrough is a shared instance that returns the length
 * unchanged.
 */
using System.Security.Cryptography;

internal abstract class ICipher
{

    public virtual ICryptoTransform CryptoTransform
    {
        get
        {
            return null;
        }
    }

    public abstract int ProcessRecord(byte[] buffer, int length);

    public virtual void Release() { }

    protected ICipher() { }
    public static readonly ICipher Passthrough = new PassThroughTransform();

    private class PassThroughTransform : ICipher
    {
        public override int ProcessRecord(byte[] buffer, int length)
        {
            return length;
        }
    }
}
