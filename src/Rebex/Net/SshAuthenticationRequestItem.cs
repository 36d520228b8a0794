using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Rebex.Net
{
	/// <summary>
	/// Represents a prompt in the <c>keyboard-interactive</c> authentication method.
	/// </summary>
	[Serializable]
	internal class SshAuthenticationRequestItem
	{
		private string _prompt;

		private string _response;

		private bool _isSecret;

		internal SshAuthenticationRequestItem(string prompt, bool isSecret)
		{
			this._prompt = prompt;
			this._isSecret = isSecret;
		}

		/// <summary>
		/// Gets the text displayed by server to the user as a prompt.
		/// </summary>
		/// <value>
		/// The string representing the text displayed by server to the user.
		/// </value>
		public string Prompt => this._prompt;

		/// <summary>
		/// Gets or sets the user input.
		/// </summary>
		/// <value>
		/// The string representing the user input.
		/// </value>
		public string Response
		{
			get
			{
				return this._response;
			}
			set
			{
				this._response = value;
			}
		}

		/// <summary>
		/// Gets whether the user input should be echoed to console or masked.
		/// </summary>
		/// <value>
		/// <c>True</c> if the <see cref="P:Rebex.Net.SshAuthenticationRequestItem.Response">Response</see> value should be masked, <c>false</c> if it should be echoed to console.
		/// </value>
		public bool IsSecret => this._isSecret;
	}

	/// <summary>
	/// As <see cref="T:System.Collections.ObjectModel.ReadOnlyCollection`1">ReadOnlyCollection&lt;SshAuthenticationRequestItem&gt;</see>,
	/// but with addition <see cref="M:Rebex.Net.SshAuthenticationRequestItemCollection.GetResponses">GetResponses()</see> method returning <c>keyboard-interactive</c> responses as string array.
	/// </summary>
	[Serializable]
	internal class SshAuthenticationRequestItemCollection : ReadOnlyCollection<SshAuthenticationRequestItem>
	{
		internal SshAuthenticationRequestItemCollection()
			: base(new List<SshAuthenticationRequestItem>())
		{
		}

		/// <summary>
		/// Each prompt pairs with the echo flag at the same index; a prompt is secret exactly when
		/// it is not echoed.
		/// </summary>
		internal SshAuthenticationRequestItemCollection(string[] prompts, bool[] echo)
			: this()
		{
			if (prompts == null)
			{
				throw new ArgumentNullException(StringLookup.GetString(23522), StringLookup.GetString(23451));
			}
			if (echo == null)
			{
				throw new ArgumentNullException(StringLookup.GetString(23424), StringLookup.GetString(23451));
			}
			// Mismatched lengths are rejected before any item is added, so the collection is never
			// partly filled.
			if (prompts.Length != echo.Length)
			{
				throw new ArgumentException(StringLookup.GetString(23483));
			}
			for (int i = 0; i < prompts.Length; i++)
			{
				this.AddItem(new SshAuthenticationRequestItem(prompts[i], !echo[i]));
			}
		}

		internal void AddItem(SshAuthenticationRequestItem item)
		{
			base.Items.Add(item);
		}

		/// <summary>
		/// Unanswered prompts are sent as empty strings, so the array always has one entry per
		/// prompt and never holds null.
		/// </summary>
		internal string[] GetResponses()
		{
			string[] array = new string[base.Count];
			for (int i = 0; i < base.Count; i++)
			{
				array[i] = ((base[i].Response == null) ? string.Empty : base[i].Response);
			}
			return array;
		}
	}
}
