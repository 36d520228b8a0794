using System.Collections;
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Typed ASN.1 SEQUENCE OF or SET OF. Adding, inserting, replacing and removing go through the
/// virtual methods below, so derived collections can keep their items' owner in step.
/// </summary>
public abstract class Asn1Collection<T> : Asn1CollectionBase, IEnumerable<T>
{
	internal Asn1Collection(Asn1Type type)
		: base(type, new List<T>())
	{
	}

	protected new List<T> InnerList
	{
		get { return (List<T>)base.InnerList; }
	}

	public T this[int index]
	{
		get { return InnerList[index]; }
		set { SetItem(index, value); }
	}

	public void Add(T item)
	{
		InsertItem(item);
	}

	/// <summary>
	/// Appends an item.
	/// </summary>
	internal virtual void InsertItem(T item)
	{
		CheckWritable();
		InnerList.Add(item);
	}

	internal virtual void Insert(int index, T item)
	{
		CheckWritable();
		InnerList.Insert(index, item);
	}

	/// <summary>
	/// Stores an item at the index; the indexer's setter comes here.
	/// </summary>
	internal virtual void SetItem(int index, T item)
	{
		CheckWritable();
		InnerList[index] = item;
	}

	/// <summary>
	/// Puts an item in place of the one at the index, through the indexer.
	/// </summary>
	internal virtual void ReplaceItem(int index, T item)
	{
		this[index] = item;
	}

	internal virtual bool RemoveItem(T item)
	{
		CheckWritable();
		return InnerList.Remove(item);
	}

	internal virtual void RemoveAt(int index)
	{
		CheckWritable();
		InnerList.RemoveAt(index);
	}

	internal virtual void Clear()
	{
		CheckWritable();
		InnerList.Clear();
	}

	internal IEnumerator<T> GetItemEnumerator()
	{
		return InnerList.GetEnumerator();
	}

	IEnumerator<T> IEnumerable<T>.GetEnumerator()
	{
		return GetItemEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetItemEnumerator();
	}
}
