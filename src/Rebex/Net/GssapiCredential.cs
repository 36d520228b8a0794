using System;

namespace Rebex.Net
{
	/// <summary>
	/// Credentials for the gssapi-with-mic authentication. Empty user name means the current
	/// Windows account; the target host defaults to the server host name.
	/// </summary>
	internal class GssapiCredential
	{
		private string _userName;

		private string _password;

		private string _domain;

		private string _accountName;

		private string _targetHost;

		private bool _allowDelegation;

		public string UserName
		{
			get
			{
				return this._userName;
			}
			set
			{
				this._userName = value;
			}
		}

		public string Password
		{
			get
			{
				return this._password;
			}
			set
			{
				this._password = value;
			}
		}

		public string Domain
		{
			get
			{
				return this._domain;
			}
			set
			{
				this._domain = value;
			}
		}

		/// <summary>
		/// The user name sent to the server when it differs from the one used to log on.
		/// </summary>
		public string AccountName
		{
			get
			{
				return this._accountName;
			}
			set
			{
				this._accountName = value;
			}
		}

		public string TargetHost
		{
			get
			{
				return this._targetHost;
			}
			set
			{
				this._targetHost = value;
			}
		}

		public bool AllowDelegation
		{
			get
			{
				return this._allowDelegation;
			}
			set
			{
				this._allowDelegation = value;
			}
		}

		/// <summary>
		/// The mechanism OIDs offered to the server, the two the session can run (Kerberos and
		/// NTLM), in order of preference.
		/// </summary>
		internal string[] GetMechanisms()
		{
			return new string[] { StringLookup.GetString(23333), StringLookup.GetString(23356) };
		}
	}
}
