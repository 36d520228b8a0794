/*
 * Keeps a SET of SignerInfo entries in step with the SignedData that owns it. Each item added is
 * attached to that SignedData through SetSignedData, and each item removed, replaced or cleared is
 * detached with null. An item that is already attached is refused. Children created by AddChild
 * during decoding go directly into InnerList and are not attached here.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	internal class SignerInfoCollection : Asn1Collection<SignerInfo>,IAsn1Node
	{
		private readonly global::Rebex.Security.Cryptography.Pkcs.SignedData _signedData;

		public SignerInfoCollection()
			: base(Asn1Type.Set)
		{
			// This constructor leaves _signedData null, so items added later are attached to null.
			Initialize();
		}

		internal SignerInfoCollection(SignedData signedData)
			: base(Asn1Type.Set)
		{
			_signedData=signedData;
		}

		IAsn1Node IAsn1Node.AddChild(Asn1Type type,bool constructed,int index)
		{
			SignerInfo child=new SignerInfo();
			((System.Collections.Generic.ICollection<SignerInfo>)InnerList).Add(child);
			return child;
		}

		internal override void InsertItem(SignerInfo item)
		{
			if(item==null)
			{
				throw new ArgumentNullException("item");
			}
			if(item.SignedDataContent!=null)
			{
				throw new CryptographicException("SignerInfo has already been added to SignedCms");
			}

			// The item is inserted first and attached afterwards, so it is only marked as owned
			// once the base insert has succeeded.
			base.InsertItem (item);
			item.SetSignedData(_signedData);
		}

		internal override void SetItem(int index,SignerInfo item)
		{
			if(item==null)
			{
				throw new ArgumentNullException("item");
			}
			if(item.SignedDataContent!=null)
			{
				throw new CryptographicException("SignerInfo has already been added to SignedCms");
			}

			base.SetItem (index,item);
			item.SetSignedData(_signedData);
		}

		internal override bool RemoveItem(SignerInfo item)
		{
			if(item==null)
			{
				throw new ArgumentNullException("item");
			}

			// Only items attached to this same SignedData may be removed, and this check runs
			// before the list is searched.
			if(item.SignedDataContent!=_signedData)
			{
				throw new CryptographicException("this SignerInfo has not been added to this SignedCms");
			}

			if(!base.RemoveItem (item))
			{
				return false;
			}
			
			// The item is detached only after a successful removal, so an item that was not found
			// keeps its owner.
			item.SetSignedData(null);

			return true;
		}
		
		internal override void RemoveAt(int index)
		{
			// The item is fetched first because after RemoveAt the index no longer refers to it.
			SignerInfo item=this[index];
			base.RemoveAt (index);
			item.SetSignedData(null);
		}

		internal override void Clear()
		{
			// The copy is needed because base.Clear empties InnerList, and every former item must
			// still be detached afterwards.
			List<SignerInfo> items=new List<SignerInfo>(InnerList);
			base.Clear ();
			foreach(SignerInfo info in items)
			{
				info.SetSignedData(null);
			}
		}

		internal override void ReplaceItem(int index,SignerInfo item)
		{
			SignerInfo serialItem=this[index];
			// With the same instance there is nothing to do. Detaching it would leave it in the
			// list without an owner.
			if(serialItem==item)
			{
				return;
			}
			this[index]=item;
			// The old item is detached only after the new one has been stored in its slot.
			serialItem.SetSignedData(null);
		}

	}
}
