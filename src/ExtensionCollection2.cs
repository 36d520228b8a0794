/*
 * Holds certificate extensions as an ASN.1 SEQUENCE. It creates one Extension for each decoded
 * child, whatever its tag or index, and lets callers look an extension up by position or by object
 * identifier string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Certificates;
using System.Security.Cryptography;

internal class ExtensionCollection2:Asn1Collection<Extension>,IAsn1Node
{
	internal ExtensionCollection2():
		base(Asn1Type.Sequence)
	{
	}

	#region IAsn1Node Members

	IAsn1Node IAsn1Node.AddChild(Asn1Type type,bool constructed,int index)
	{
		// Decoded children go straight into InnerList, so the setter's null check never applies to
		// them.
		Extension c=new Extension();
		((ICollection<Extension>)InnerList).Add(c);
		return c;
	}

	#endregion

	public new Extension this[int index]
	{
		get
		{
			return base[index];
		}
		set
		{
			if(value==null)
			{
				throw new ArgumentNullException(StringLookup.GetString(26928));
			}
			base[index]=value;
		}
	}

	public Extension this[string oid]
	{
		get
		{
			if(oid==null)
			{
				throw new ArgumentNullException(StringLookup.GetString(95754));
			}
			// A linear scan that returns the first match by string equality. A duplicate OID later
			// in the list is never returned, and no match gives null.
			foreach(Extension extension in this)
			{
				if(extension.ObjectId.Value==oid)
				{
					return extension;
				}
			}
			return null;
		}
	}
}
