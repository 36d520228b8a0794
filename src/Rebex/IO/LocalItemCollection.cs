using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Rebex.IO
{
	/// <summary>
	/// Represents a collection of <see cref="LocalItem"/> instances.
	/// </summary>
	[Serializable]
	internal class LocalItemCollection : FileSystemItemCollection, ICollection<LocalItem>, IDeserializationCallback
	{
		#region Constructors

		/// <summary>
		/// Creates new empty collection.
		/// </summary>
		public LocalItemCollection()
		{
			// Index keyed by FullPath with the default ordinal, case-sensitive comparer. It must
			// hold exactly the items in the base list.
			_dictionary = new Dictionary<string, LocalItem>();
		}

		#endregion Constructors

		#region Collection management

		/// <summary>
		/// Validate type of added <see cref="FileSystemItem"/>.
		/// </summary>
		protected override void OnItemAdding(FileSystemItem item)
		{
			// Only LocalItem instances are accepted, so the casts to LocalItem in Add, InsertAt
			// and Remove cannot fail.
			if ((item as LocalItem) != null)
				return;
			throw new InvalidOperationException("This type of item is not allowed in this collection.");
		}

		/// <summary>
		/// Adds an item.
		/// </summary>
		public void Add(LocalItem item)
		{
			Add((FileSystemItem)item);
		}


		/// <summary>
		/// Adds an item.
		/// </summary>
		[EditorBrowsable((EditorBrowsableState.Never))]
		[Browsable(false)]
		public override void Add(FileSystemItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			OnItemAdding(item);

			var local = (LocalItem)item;
			// The duplicate check runs before base.Add, so a rejected item leaves both the list
			// and the index unchanged. Example: adding a second item whose FullPath is "C:\a.txt"
			// throws ArgumentException.
			if (_dictionary.ContainsKey(local.FullPath))
				throw new ArgumentException(StringUtilities.Format("LocalItem with full path '{0}' already exists in collection.", new object[] { local.FullPath }));

			base.Add(item);
			// Indexed only after the base add succeeds, so a failing base add never leaves a stale
			// key.
			_dictionary.Add(local.FullPath, local);
		}

		/// <summary>
		/// Adds items to the end of this collection.
		/// </summary>
		/// <param name="items">The items to be added to the end of this collection.</param>
		[EditorBrowsable((EditorBrowsableState.Never))]
		[Browsable(false)]
		public void AddItems(IEnumerable<FileSystemItem> items)
		{
			// Items go through AddRange, which must route each one through Add for the index to
			// stay in sync.
			AddRange(items);
		}

		/// <summary>
		/// Adds items to the end of this collection.
		/// </summary>
		/// <param name="items">The items to be added to the end of this collection.</param>
		/// <exception cref="ArgumentNullException">Parameter <c>items</c> cannot be <see langword="null"/>.</exception>
		public void AddLocalItems(IEnumerable<LocalItem> items)
		{
			if (items == null)
				throw new ArgumentNullException("items");

			AddRange(items.Cast<FileSystemItem>());
		}

		/// <summary>
		/// Inserts an item.
		/// </summary>
		[EditorBrowsable((EditorBrowsableState.Never))]
		[Browsable(false)]
		internal override void InsertAt(Int32 index, FileSystemItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			OnItemAdding(item);

			var local = (LocalItem)item;
			// Inserts keep the same uniqueness rule as Add; duplicates are judged by FullPath, not
			// by position.
			if (_dictionary.ContainsKey(local.FullPath))
				throw new ArgumentException(StringUtilities.Format("LocalItem with full path '{0}' already exists in collection.", new object[] { local.FullPath }));

			base.InsertAt(index, item);
			_dictionary.Add(local.FullPath, local);
		}

		/// <summary>
		/// Determines whether the collection contains a specific FileSystemItem.
		/// </summary>
		public bool Contains(LocalItem item)
		{
			return base.Contains((FileSystemItem)item);
		}

		/// <summary>
		/// Determines whether the collection contains a specific FileSystemItem.
		/// </summary>
		[EditorBrowsable((EditorBrowsableState.Never))]
		[Browsable(false)]
		public bool ContainsItem(FileSystemItem item)
		{
			return base.Contains(item);
		}

		/// <summary>
		/// Determines whether the collection contains a specific path.
		/// </summary>
		public override bool Contains(string path)
		{
			// Exact FullPath matches are answered from the index. Other path forms fall back to
			// the base lookup.
			if (_dictionary.ContainsKey(path))
				return true;

			return base.Contains(path);
		}

		/// <summary>
		/// Copies the contents of this collection to the specified array, beginning at the specified index.
		/// </summary>
		/// <param name="array">The destination array for this collection.</param>
		/// <param name="arrayIndex">The index in the destination array at which copying will begin.</param>
		/// <exception cref="ArgumentNullException"><i>array</i> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><i>index</i> is less than 0.</exception>
		/// <exception cref="ArgumentException"><i>array</i> is too small to hold all items in this collection, starting at <i>index</i>.</exception>
		public void CopyTo(LocalItem[] array, int arrayIndex)
		{
			base.CopyTo(array, arrayIndex);
		}

		bool ICollection<LocalItem>.IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// Removes an item from this collection.
		/// </summary>
		public bool Remove(LocalItem item)
		{
			return Remove((FileSystemItem)item);
		}

		/// <summary>
		/// Removes an item from this collection.
		/// </summary>
		[EditorBrowsable((EditorBrowsableState.Never))]
		[Browsable(false)]
		public override bool Remove(FileSystemItem item)
		{
			if (base.Remove(item))
			{
				// The key is removed only when the base list really held the item, so a failed
				// remove leaves the index intact.
				_dictionary.Remove(((LocalItem)item).FullPath);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns an enumerator that iterates through the <see cref="LocalItem"/> instances of this collection.
		/// </summary>
		public IEnumerator<LocalItem> GetEnumerator()
		{
			return SequenceExtensions.Cast<LocalItem>(this).GetEnumerator();
		}

		/// <summary>
		/// Gets the element at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to get.</param>
		public new LocalItem this[Int32 index]
		{
			get { return (LocalItem)base[index]; }
		}

		/// <summary>
		/// Gets the child with specified path name.
		/// </summary>
		/// <value>The child with specified path name.</value>
		public new LocalItem this[string path]
		{
			get
			{
				LocalItem item;
				// Index hits avoid the base search; a miss defers to the base indexer and its
				// behavior for unknown paths.
				if (_dictionary.TryGetValue(path, out item))
					return item;

				return (LocalItem)base[path];
			}
		}

		/// <summary>
		/// Not serialized; OnDeserialization rebuilds it from the deserialized list.
		/// </summary>
		[NonSerialized]
		private Dictionary<string, LocalItem> _dictionary;

		void IDeserializationCallback.OnDeserialization(Object sender)
		{
			_dictionary = new Dictionary<string, LocalItem>();

			LocalItem item;
			foreach (LocalItem outer in this)
			{
				item = outer;
				// Add throws if two deserialized items share a FullPath, which Add and InsertAt
				// otherwise prevent.
				_dictionary.Add(item.FullPath, item);
			}
		}

		#endregion Collection management
	}
}
