using System.Collections.Generic;

namespace Rebex.Net
{
	/// <summary>
	///   A container to manage an <see cref="UserHomeAccount" /> collection.
	/// </summary>
	public class UserCollection : NamedCollection<UserHomeAccount>
	{
		internal UserCollection(IDictionary<string, UserAccount> users)
			: base(users) { }

		internal override UserHomeAccount CreateFromInternalUser(UserAccount internal_user)
		{
			return UserHomeAccount.FromAccount(internal_user);
		}


		/// <summary>
		///   Adds a user with the specified name and password to the collection.
		/// </summary>
		/// <param name="username">User name of the user to add.</param>
		/// <param name="password">Password of the user to add.</param>
		/// <returns>An instance of <see cref="UserHomeAccount" /> representing the added user.</returns>
		public UserHomeAccount AddUser(string username, string password)
		{
			return AddUserWithValues(username, password, null, null);
		}


		/// <summary>
		///   Adds a user with the specified name, password and role to the collection.
		/// </summary>
		/// <returns>An instance of <see cref="UserHomeAccount" /> representing the added user.</returns>
		public UserHomeAccount AddUserWithRole(string username, string password, string role)
		{
			// Role-only overload: it passes TransferDirection.None as the flags, the same as
			// AddUserWithValues does.
			return CreateUser(username, password, role, null, TransferDirection.None);
		}


		/// <summary>
		///   Adds a user with the specified name, password and flags to the collection.
		/// </summary>
		/// <returns>An instance of <see cref="UserHomeAccount" /> representing the added user.</returns>
		public UserHomeAccount AddUserWithFlags(string username, string password, TransferDirection flags)
		{
			return CreateUser(username, password, null, null, flags);
		}


		/// <summary>
		///   Adds a user with the specified name, password, role and flags to the collection.
		/// </summary>
		/// <returns>An instance of <see cref="UserHomeAccount" /> representing the added user.</returns>
		public UserHomeAccount AddUserWithRoleAndFlags(string username, string password, string role, TransferDirection flags)
		{
			return CreateUser(username, password, role, null, flags);
		}


		/// <summary>
		///   Adds a user with the specified values to the collection.
		/// </summary>
		/// <returns>An instance of <see cref="UserHomeAccount" /> representing the added user.</returns>
		public UserHomeAccount AddUserWithValues(string username, string password, string role, string value)
		{
			return CreateUser(username, password, role, value, TransferDirection.None);
		}


		/// <summary>
		/// Add throws on a duplicate name, so nothing is returned or stored when the name is
		/// already taken.
		/// </summary>
		internal UserHomeAccount CreateUser(string username, string password, string role, string value, TransferDirection flags)
		{
			var user = new UserHomeAccount(username, password, role, value, flags);
			Add(user);
			return user;
		}
	}
}
