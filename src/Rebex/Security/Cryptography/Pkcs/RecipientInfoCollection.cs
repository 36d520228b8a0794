/*
 * Holds the RecipientInfo entries of an enveloped message as an ASN.1 SET. Each entry is bound to
 * the owning EnvelopedData through SetEnvelope when it goes in, and unbound with SetEnvelope(null)
 * when it comes out. During decoding the decoder calls AddChild once per child. Children below
 * 0x00010000 become KeyTransRecipientInfo, [1] children become KeyAgreeRecipientInfo, and every
 * other choice is kept undecoded in a side list. Accept writes the typed entries first and the
 * undecoded ones after them.
 */
#region Using directives

using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

#endregion

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Represents the ASN <c>RecipientInfos :: SET OF RecipientInfo</c> type.
	/// </summary>
	/// <exclude/>
	internal class RecipientInfoCollection : Asn1Collection<RecipientInfo>, IAsn1Node
	{
		/// <summary>
		/// This is the owner given to each added item. It is null when the collection is built with
		/// the parameterless constructor, and items are then bound to null.
		/// </summary>
		private readonly EnvelopedData _envelopedData;
		/// <summary>
		/// Set during decoding when a [3] or [4] child is seen; nothing here resets it.
		/// </summary>
		private bool _includesPwriOrOri;
		/// <summary>
		/// Holds the undecoded ContentNode children from AddChild. They are not counted in Count or
		/// reachable through the indexer; they appear only in the encoded output.
		/// </summary>
		private readonly System.Collections.ArrayList _other = new System.Collections.ArrayList();

		/// <exclude/>
		public RecipientInfoCollection(): base(Asn1Type.Set)
		{
			Initialize();
		}

		/// <exclude/>
		internal RecipientInfoCollection(EnvelopedData envelopedData): base(Asn1Type.Set)
		{
			_envelopedData = envelopedData;
		}

		/// <exclude />
		internal bool HasPwriOrOri
		{
			get
			{
				return _includesPwriOrOri;
			}
		}

		#region Methods overriding CollectionBase

		/// <exclude/>
		internal override void InsertItem (RecipientInfo value)
		{
			// An item whose Envelope is already set belongs elsewhere and is refused, so it is not
			// bound to a second envelope through this path.
			if (value == null)
			{
				throw new System.ArgumentNullException(StringLookup.GetString(72947));
			}
			if (value.Envelope != null)
			{
				throw new System.Security.Cryptography.CryptographicException (StringLookup.GetString(70202));
			}

			// Runs before the list changes, so a read-only collection throws with nothing altered.
			CheckWritable();

			base.InsertItem (value);

			// Binding comes after the base insert, so an insert that throws leaves the item
			// unbound.
			value.SetEnvelope(_envelopedData);
		}

		/// <exclude/>
		internal override void Insert (int index, RecipientInfo value)
		{
			if (value == null)
			{
				throw new System.ArgumentNullException(StringLookup.GetString(72947));
			}
			if (value.Envelope != null)
			{
				throw new System.Security.Cryptography.CryptographicException (StringLookup.GetString(70202));
			}

			base.Insert (index, value);

			value.SetEnvelope(_envelopedData);
		}

		/// <exclude/>
		internal override bool RemoveItem(RecipientInfo item)
		{
			if (item == null)
			{
				throw new System.ArgumentNullException (StringLookup.GetString(72947));
			}
			// Validate that this item belongs to this collection.
			if (item.Envelope != this._envelopedData)
			{
				throw new System.Security.Cryptography.CryptographicException (StringLookup.GetString(72933));
			}

			// When the base reports false, the item's envelope is left as it was.
			if (!base.RemoveItem (item))
			{
				return false;
			}

			item.SetEnvelope(null);

			return true;
		}

		/// <exclude/>
		internal override void RemoveAt (int index)
		{
			// Fetched before removal, because afterwards the same index points at the next item.
			RecipientInfo item = this[index];

			base.RemoveAt (index);

			item.SetEnvelope(null);
		}

		/// <exclude/>
		internal override void Clear ()
		{
			// Copied first because base.Clear empties InnerList, and the old items are still
			// needed for unbinding.
			System.Collections.Generic.List<RecipientInfo> oldItems = new System.Collections.Generic.List<RecipientInfo> (this.InnerList);

			base.Clear ();

			foreach (RecipientInfo item in oldItems)
			{
				item.SetEnvelope(null);
			}
		}

		/// <exclude/>
		internal override void SetItem (int index, RecipientInfo value)
		{
			if (value == null)
			{
				throw new System.ArgumentNullException(StringLookup.GetString(72947));
			}
			if (value.Envelope != null)
			{
				throw new System.Security.Cryptography.CryptographicException (StringLookup.GetString(70202));
			}

			base.SetItem (index, value);

			value.SetEnvelope(_envelopedData);
		}

		/// <exclude/>
		internal override void ReplaceItem(int index, RecipientInfo newValue)
		{
			RecipientInfo existingValue = this[index];
			// Returning here for the same reference keeps SetItem from refusing a bound item, and
			// keeps the item that stays in the list from being unbound below.
			if (ReferenceEquals(existingValue, newValue))
			{
				return;
			}

			RecipientInfo item = newValue;

			// Goes through the indexer, so SetItem checks newValue and binds it to _envelopedData
			// before the old item is detached.
			this[index] = item;

			// Runs only after the new item is in place and bound; if SetItem threw, the old item
			// keeps its binding.
			existingValue.SetEnvelope(null);
		}
		#endregion Methods overriding CollectionBase

		IAsn1Node IAsn1Node.AddChild (Asn1Type expectedTag, bool isConstructed, int identifier)
		{
			// Identifiers below 0x00010000 are read as KeyTransRecipientInfo and added straight to
			// InnerList, bypassing InsertItem, so no envelope is bound here.
			if (identifier < 0x00010000)
			{
				KeyTransRecipientInfo ktri = new KeyTransRecipientInfo();
				InnerList.Add (ktri);
				return ktri;
			}

			if (0x00010001 == identifier)
			{
				KeyAgreeRecipientInfo kari = new KeyAgreeRecipientInfo();
				InnerList.Add (kari);
				return kari;
			}

			// Only [3] and [4] raise the flag; any other identifier, [2] included, falls through
			// to the ContentNode below.
			switch (identifier)
			{
				case 0x00010003:
				case 0x00010004:
					_includesPwriOrOri = true;
					break;
				case 0x00010002:
				default:
					// we are not going to read PWRI/PwriCollection.
					break;
			}

			ContentNode nodeFactory = new ContentNode();

			_other.Add (nodeFactory);

			return nodeFactory;
		}

		void IAsn1Node.Accept (DerWriter writer)
		{
			writer.EnterDepth();

			// Sized for the typed items plus the undecoded ones; the slots from Count onward are
			// filled from _other.
			IAsn1Node[] contents = new IAsn1Node[Count + _other.Count];

			((Asn1CollectionBase)this).CopyTo(contents, 0);

			for (int index = 0; index < Count; index++)
			{
				// A KeyAgreeRecipientInfo writes itself as a plain SEQUENCE, so it is wrapped here
				// to carry the [1] tag of its choice.
				if (contents[index] is KeyAgreeRecipientInfo)
				{
					// kari [1] KeyAgreeRecipientInfo
					contents[index] = new Asn1TaggedNode(contents[index], 1, Asn1Type.Sequence);
				}
			}

			// Undecoded children follow all the typed ones, so their original position among them
			// is not kept.
			_other.CopyTo(contents, this.Count);

			writer.WriteConstructed (Asn1Type.Set, contents);

			writer.ExitDepth();
		}
	}
}
