/*
 * Carries one received listing line and its parsed item to event handlers. A handler can set
 * ignore and abort flags, which only derived classes can read back.
 */
using System;

namespace Rebex.Net {
    [Serializable]
    internal class ListItemReceivedEventArgs : EventArgs {
        private readonly string _rawLine;
        private readonly Rebex.IO.FileSystemItem _item;
        private bool _aborted;
        private bool _ignored;
        private object _userState;

        /// <summary>
        /// The public constructor leaves UserState null.
        /// </summary>
        public ListItemReceivedEventArgs(string rawLine, Rebex.IO.FileSystemItem item) {
            _rawLine = rawLine;
            _item = item;
        }

        internal ListItemReceivedEventArgs(string rawLine, Rebex.IO.FileSystemItem item, object userState) {
            _rawLine = rawLine;
            _item = item;
            _userState = userState;
        }

        public object UserState { get { return _userState; } }

        public string RawLine { get { return _rawLine; } }

        public Rebex.IO.FileSystemItem Item { get { return _item; } }

        /// <summary>
        /// Flags can only be set; nothing here clears them.
        /// </summary>
        public void Ignore() {
            _ignored = true;
        }

        public void Abort() {
            _aborted = true;
        }

        protected bool Ignored { get { return _ignored; } }

        protected bool Aborted { get { return _aborted; } }
    }
}
