using System;
using System.Collections;
using System.Collections.Generic;

namespace Rebex.IO
{
	/// <summary>
	/// Represents an ordered collection of <see cref="FileSystemItem"/> instances.
	/// </summary>
	[Serializable]
	internal class FileSystemItemCollection : IEnumerable<FileSystemItem>
	{
		private readonly List<FileSystemItem> _items = new List<FileSystemItem>();

		/// <summary>
		/// Gets the number of items in the collection.
		/// </summary>
		public int Count
		{
			get { return _items.Count; }
		}

		/// <summary>
		/// Gets the element at the specified index.
		/// </summary>
		public FileSystemItem this[int index]
		{
			get { return _items[index]; }
		}

		/// <summary>
		/// Gets the item with the specified path, or null when there is none.
		/// </summary>
		public FileSystemItem this[string path]
		{
			get
			{
				int index = IndexOf(path);
				return index < 0 ? null : _items[index];
			}
		}

		/// <summary>
		/// Called before an item is added or inserted; derived collections reject item types they
		/// do not hold.
		/// </summary>
		protected virtual void OnItemAdding(FileSystemItem item)
		{
		}

		public virtual void Add(FileSystemItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			OnItemAdding(item);
			_items.Add(item);
		}

		/// <summary>
		/// Each item goes through <see cref="Add(FileSystemItem)"/>, so derived collections see every
		/// one.
		/// </summary>
		protected void AddRange(IEnumerable<FileSystemItem> items)
		{
			if (items == null)
				throw new ArgumentNullException("items");

			foreach (FileSystemItem item in items)
				Add(item);
		}

		internal virtual void InsertAt(int index, FileSystemItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			OnItemAdding(item);
			_items.Insert(index, item);
		}

		public bool Contains(FileSystemItem item)
		{
			return _items.Contains(item);
		}

		/// <summary>
		/// Determines whether the collection holds an item with the specified path.
		/// </summary>
		public virtual bool Contains(string path)
		{
			return IndexOf(path) >= 0;
		}

		public virtual bool Remove(FileSystemItem item)
		{
			return _items.Remove(item);
		}

		public void Clear()
		{
			_items.Clear();
		}

		public void CopyTo(FileSystemItem[] array, int arrayIndex)
		{
			_items.CopyTo(array, arrayIndex);
		}

		private int IndexOf(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			for (int i = 0; i < _items.Count; i++)
			{
				if (string.Equals(_items[i].Path, path, StringComparison.Ordinal))
					return i;
			}
			return -1;
		}

		IEnumerator<FileSystemItem> IEnumerable<FileSystemItem>.GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _items.GetEnumerator();
		}
	}
}
