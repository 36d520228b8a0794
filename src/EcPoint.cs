/*
 * Converts an elliptic-curve point between a raw form, X followed by Y of equal length, and a DER
 * SEQUENCE of two INTEGERs. Encode parses DER through the IAsn1Node callbacks: WriteTag checks the
 * SEQUENCE, AddChild creates children 0 and 1, and Close2 requires both. It then lays the
 * coordinates out at a fixed width with ToBytes. Decode splits raw bytes in the byte[] constructor
 * and writes them out through Accept. GetXBytes and GetYBytes return the stored content with
 * leading zero bytes trimmed.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

internal class EcPoint:IAsn1Node
{
	private IntegerValue _x;
	private IntegerValue _y;

	public byte[] GetXBytes()
	{
		return ByteArrayUtilities.TrimLeadingZeros(_x.Content);
	}

	public byte[] GetYBytes()
	{
		return ByteArrayUtilities.TrimLeadingZeros(_y.Content);
	}

	public EcPoint()
	{

	}

	public EcPoint(byte[] key)
	{
		if(key==null)
		{
			throw new ArgumentNullException("key");
		}

		int len=key.Length;

		if(len==0 || (len&1)==1 )
		{
			throw new ArgumentException("The modulus length must be even number greater than zero.","key");
		}
		// Half of the input goes to each coordinate. A 64-byte key gives X from bytes 0–31 and Y
		// from bytes 32–63.
		len=len/2;
		byte[] x=new byte[len];
		byte[] y=new byte[len];
		Array.Copy(key,0,x,0,len);
		Array.Copy(key,len,y,0,len);


		_x=new IntegerValue(ByteArrayUtilities.ToMinimalSigned(x));
		_y=new IntegerValue(ByteArrayUtilities.ToMinimalSigned(y));
	}


	public EcPoint(byte[] x,byte[] y)
	{
		if(x==null)
		{
			throw new ArgumentNullException(StringLookup.GetString(124223));
		}
		if(y==null)
		{
			throw new ArgumentNullException(StringLookup.GetString(124223));
		}
		_x=new IntegerValue(ByteArrayUtilities.ToMinimalSigned(x));
		_y=new IntegerValue(ByteArrayUtilities.ToMinimalSigned(y));
	}

	public byte[] ToBytes(int size)
	{
		if(size==0 || (size&1)==1)
		{
			throw new ArgumentException("The modulus length must be even number greater than zero.","key");
		}
		byte[] result=new byte[size];
		// Each coordinate fills half of the output. For size 64, ExtractBytes fits each stored
		// value to 32 bytes, X is copied to 0–31 and Y to 32–63.
		size=size/2;
		byte[] x=IntegerValue.ExtractBytes(_x.Content,size,size);
		byte[] y=IntegerValue.ExtractBytes(_y.Content,size,size);
		Array.Copy(x,0,result,0,size);
		Array.Copy(y,0,result,size,size);
		return result;
	}

	#region IAsn1Node Members

	void IAsn1Node.WriteTag(Asn1Type type,bool constructed,int index)
	{
		Asn1DecodingStream.ValidateTagType(Asn1Type.Sequence,type,constructed);
	}

	IAsn1Node IAsn1Node.AddChild(Asn1Type type,bool constructed,int index)
	{
		// Children are matched by position in the SEQUENCE: index 0 is X and index 1 is Y. Any
		// further child gets no node.
		switch(index)
		{
			case 0:
				_x=new IntegerValue();
				return _x;
			case 1:
				_y=new IntegerValue();
				return _y;
			default:
				return null;
		}
	}

	void IAsn1Node.WriteContent(byte[] data,int index,int length)
	{
		// no direct data
	}

	void IAsn1Node.Close2()
	{
		// Close2 runs after the sequence ends, so input with fewer than two INTEGERs is rejected
		// here rather than failing later in ToBytes.
		if(_x==null)
		{
			throw new CryptographicException("required parameter modulus is missing");
		}
		if(_y==null)
		{
			throw new CryptographicException("required parameter PrivateExponent is missing");
		}

	}

	void IAsn1Node.Accept(DerWriter writer)
	{
		writer.WriteSequenceItems(new IAsn1Node[]{_x,_y});
	}

	#endregion

	public static byte[] Encode(byte[] key, int size)
	{
		if (key == null)
		{
			throw new ArgumentNullException("key");
		}
		EcPoint point = new EcPoint();
		// Decoding fills _x and _y through AddChild, and Close2 checks them before ToBytes reads
		// them.
		Asn1DecodingStream.Decode(point, key);
		return point.ToBytes(size);
	}

	public static byte[] Decode(byte[] key, int size)
	{
		if (key == null)
		{
			throw new ArgumentNullException("key");
		}
		// The raw input must be exactly size bytes long. The constructor then also requires that
		// length to be even and non-zero.
		if (key.Length != size)
		{
			throw new ArgumentException("The modulus length must be even number greater than zero.","key");
		}
		EcPoint point = new EcPoint(key);
		return DerWriter.Encode(point);
	}
}
