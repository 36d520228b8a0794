using System.Collections;
using System.Collections.Generic;

namespace Rebex.Net
{
	/// <summary>
	///   A container to manage a user collection.
	/// </summary>
	/// <typeparam name="T0">User type used in the collection.</typeparam>
	public abstract class NamedCollection<T0> : ICollection<T0> where T0 : UserAccount
	{
		/// <summary>
		/// Keyed by user name; a value may be a plain UserAccount that must be wrapped as T0 when
		/// it is read.
		/// </summary>
		private readonly IDictionary<string, UserAccount> users;

		/// <summary>
		/// Creates a new user instance from internal user.
		/// </summary>
		/// <param name="internal_user">Internal user instance.</param>
		/// <returns>Reinstantiated user instance.</returns>
		internal abstract T0 CreateFromInternalUser(UserAccount internal_user);

		/// <summary>
		/// The dictionary is shared, not copied, so changes through this collection and through
		/// other holders of it affect each other.
		/// </summary>
		internal NamedCollection(IDictionary<string, UserAccount> users)
		{
			this.users = users;
		}

		/// <summary>
		///   Adds the specified user to the collection.
		/// </summary>
		/// <param name="user">User to add.</param>
		/// <exception cref="System.InvalidOperationException">The user with specified name already exists in the collection.</exception>
		public void Add(T0 user)
		{
			if (user == null)
				throw new System.ArgumentNullException(StringLookup.GetString(115254));

			// Checked first so a duplicate name throws InvalidOperationException; the dictionary
			// would also throw on its own, but with a different exception.
			if (this.users.ContainsKey(user.Name))
				throw new System.InvalidOperationException(StringLookup.GetString(115249));

			this.users.Add(user.Name, user);
		}


		/// <summary>
		///   Clears the collection from all users.
		/// </summary>
		public void Clear()
		{
			this.users.Clear();
		}


		/// <summary>
		///   Gets the user with the specified username from the collection.
		/// </summary>
		/// <value>User corresponding to the specified username or null if not found.</value>
		public T0 this[string userName]
		{
			get
			{
				UserAccount result;
				if (this.users.TryGetValue(userName, out result) && result != null)
				{
					// Entries that are not already T0 are wrapped again on each access, so two
					// reads can return different instances.
					return (result as T0) ?? CreateFromInternalUser(result);
				}
				else
				{
					return null;
				}
			}
		}

		/// <summary>
		///   Gets a value indicating whether the collection contains a user with the specified username.
		/// </summary>
		/// <param name="userName">The username of the user.</param>
		/// <returns><c>true</c> if the collection contains a user with the specified username; otherwise, <c>false</c>.</returns>
		public bool ContainsName(string userName)
		{
			if (userName == null)
				return false;
			return this.users.ContainsKey(userName);
		}

		/// <summary>
		///   Gets a value indicating whether the collection contains the specified user.
		/// </summary>
		/// <param name="user">The user to search for.</param>
		/// <returns><c>true</c> if the collection contains the specified user; otherwise, <c>false</c>.</returns>
		public bool Contains(T0 user)
		{
			if (user == null)
				return false;
			UserAccount user_obj;
			if (!this.users.TryGetValue(user.Name, out user_obj))
				return false;
			// Reference equality on the root account: a different user object with the same name
			// does not count as contained.
			return (object)user.GetRootAccount() == user_obj;
		}


		/// <summary>
		///   Copies the users to an array, starting at the specified index.
		/// </summary>
		/// <param name="array">The destination array.</param>
		/// <param name="index">The index at which the user copying begins.</param>
		void ICollection<T0>.CopyTo(T0[] array, int index)
		{
			// Values that are not a T0 are wrapped the same way the indexer and enumerator wrap them.
			foreach (UserAccount user in this.users.Values)
				array[index++] = user == null ? null : (user as T0) ?? CreateFromInternalUser(user);
		}


		/// <summary>
		///   Gets a value indicating the number of users in the collection.
		/// </summary>
		/// <value>The number of users.</value>
		public int Count
		{
			get { return this.users.Count; }
		}


		bool ICollection<T0>.IsReadOnly
		{
			get { return false; }
		}


		/// <summary>
		///   Removes user with the specified name from the collection.
		/// </summary>
		/// <param name="userName">Name of the user to remove.</param>
		public bool RemoveByName(string userName)
		{
			if (userName == null) throw new System.ArgumentNullException(StringLookup.GetString(25719));
			return this.users.Remove(userName);
		}


		/// <summary>
		///   Removes the specified user from the collection.
		/// </summary>
		/// <param name="user">The user to remove.</param>
		public bool Remove(T0 user)
		{
			if (user == null)
				throw new System.ArgumentNullException(StringLookup.GetString(115254));
			UserAccount user_obj;
			if (!this.users.TryGetValue(user.Name, out user_obj))
				return false;
			// A user object with the same name that is not the stored one is not removed and gives
			// false.
			if ((object)user.GetRootAccount() != user_obj)
				return false;
			this.users.Remove(user.Name);
			return true;
		}


		/// <summary>
		///   Returns an enumerator that can be used to iterate through the user collection.
		/// </summary>
		/// <returns>An enumerator that can be used to iterate through the user collection.</returns>
		public IEnumerator<T0> GetEnumerator()
		{
			return new Enumerator(this);
		}


		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}


		private class Enumerator : IEnumerator<T0>
		{
			private readonly NamedCollection<T0> owner;
			private readonly IEnumerator<UserAccount> enumerator;


			public Enumerator(NamedCollection<T0> owner)
			{
				this.owner = owner;
				this.enumerator = owner.users.Values.GetEnumerator();
			}


			T0 IEnumerator<T0>.Current
			{
				get
				{
					// Same wrapping rule as the indexer; the non-generic Current below returns the
					// raw stored value.
					var user = this.enumerator.Current as T0;
					if (user == null)
					{
						user = this.owner.CreateFromInternalUser(this.enumerator.Current);
					}
					return user;
				}
			}


			void System.IDisposable.Dispose()
			{
				this.enumerator.Dispose();
			}


			object IEnumerator.Current
			{
				get { return this.enumerator.Current; }
			}


			bool IEnumerator.MoveNext()
			{
				return this.enumerator.MoveNext();
			}


			void IEnumerator.Reset()
			{
				this.enumerator.Reset();
			}
		}
	}
}
