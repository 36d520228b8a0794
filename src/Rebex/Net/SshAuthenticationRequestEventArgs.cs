using System;

namespace Rebex.Net
{
	/// <summary>
	/// Raised for a keyboard-interactive request: the handler fills in the responses of Items, or
	/// sets Cancel. When no handler is attached the request is marked unhandled.
	/// </summary>
	internal class SshAuthenticationRequestEventArgs : EventArgs
	{
		private readonly string _name;

		private readonly string _instructions;

		private readonly SshAuthenticationRequestItemCollection _items;

		private bool _cancel;

		private bool _unhandled;

		internal SshAuthenticationRequestEventArgs(string name, string instructions, string[] prompts, bool[] echo)
		{
			this._name = name;
			this._instructions = instructions;
			this._items = new SshAuthenticationRequestItemCollection(prompts, echo);
		}

		public string Name => this._name;

		public string Instructions => this._instructions;

		internal SshAuthenticationRequestItemCollection Items => this._items;

		public bool Cancel
		{
			get
			{
				return this._cancel;
			}
			set
			{
				this._cancel = value;
			}
		}

		internal bool IsUnhandled => this._unhandled;

		internal void MarkUnhandled()
		{
			this._unhandled = true;
		}
	}
}
