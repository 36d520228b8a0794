/*
 * Runs a terminal session channel on a background thread. Start records the session's terminal,
 * calls OnStarting and launches IoThread, which runs the subclass's Execute. When Execute returns
 * or fails, IoThread sets the exit status, raises Completed, clears the running flag and signals
 * the event that Wait blocks on. Subclasses write through Write/WriteLine, which encode text with
 * the transport's encoding, and read through ReadLine, which decodes input one byte at a time via
 * ReadChar. With a terminal attached, ReadLine is a line editor with escape-sequence keys and a
 * command history; without one it only collects printable characters until CR or LF.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using System;
using Rebex;

internal abstract class TerminalSessionBase : ISshChannel, ILogSink2
{
	/// <summary>
	/// Exit status recorded whenever Execute ends with an exception, whether or not it is reported.
	/// </summary>
	private const int ExitStatusAborted = 127;

	private readonly Encoding m_encoding;
	/// <summary>
	/// Created lazily in ReadChar and kept between calls, so a multi-byte character is assembled
	/// from bytes read one at a time.
	/// </summary>
	private Decoder m_decoder;

	private readonly ISshSession m_session;

	private readonly ISshTransport m_transport;
	private readonly ISshStream m_sshStream;
	/// <summary>
	/// Set in Start from the session's terminal; null means no terminal, which changes both where
	/// output goes and how ReadLine behaves.
	/// </summary>
	private TerminalWriter m_frontend;
	private Thread m_thread;

	/// <summary>
	/// Volatile because IsRunning is read by other threads while IoThread changes it.
	/// </summary>
	private volatile bool m_running;


	/// <summary>
	/// Set by Stop; only used in IoThread to treat an ObjectDisposedException as an expected
	/// shutdown rather than an error.
	/// </summary>
	private volatile bool m_stopRequested;
	/// <summary>
	/// Set by Abort and checked by ThrowIfClosed, so the I/O thread stops at its next output call.
	/// </summary>
	private volatile bool m_forceQuit;
	
	private int m_exitStatus;
	private Stream m_inputStream;
	private Stream m_outputStream;
	private Stream m_errorStream;

	private readonly ManualResetEvent m_completedEvent;

	int ISshChannel.ExitCode {
		get { return m_exitStatus; }
	}

	protected void SetExitStatus(int exitStatus) {
		m_exitStatus = exitStatus;
	}
	
	protected TerminalWriter Host {
		get { return m_frontend;  }
	}

	/// <summary>
	/// Fetched from the session on first use and then cached.
	/// </summary>
	protected Stream InputStream {
		get {
			return (
				m_inputStream ??
				(m_inputStream = m_session.GetInputStream()));
		}
	}

	/// <summary>
	/// The choice is cached on first access, so reading this before Start sets m_frontend pins the
	/// session stream even if a terminal is attached later.
	/// </summary>
	protected Stream OutputStream {
		get {
			return m_outputStream ?? (
				m_outputStream =
					(m_frontend == null) ?
						m_session.GetOutputStream() :
						m_frontend.Writer);
		}
	}

	/// <summary>
	/// With a terminal, error output shares the terminal writer with normal output.
	/// </summary>
	protected Stream ErrorStream {
		get {
			return m_errorStream ??  (
				m_errorStream = 
					(m_frontend == null) ?
						m_session.GetErrorStream() :
						m_frontend.Writer);
		}
	}

	protected ISshSession Context {
		get { return m_session;  }
	}
	

	private List<string> m_commandHistory = new List<string>();
	/// <summary>
	/// -1 means the user is not browsing history; 0 is the slot holding the line being edited while
	/// browsing.
	/// </summary>
	private int m_historyPosition = -1;

	protected TerminalSessionBase(ISshSession session) {
		m_session = session;
		m_sshStream = session.Stream;
		m_transport = session.Transport;
		m_encoding = session.Transport.GetEncoding();
		m_completedEvent = new ManualResetEvent(false);
	}

	internal void ReportError(Exception ex) {
		m_transport.ReportError(m_sshStream, ex);
	}


	#region ISshChannel Members

	bool ISshChannel.IsRunning {
		get { return m_running;  }
	}

	/// <summary>
	/// m_frontend and m_running are set before OnStarting and the thread start, so both see the
	/// terminal and IsRunning is already true.
	/// </summary>
	void ISshChannel.Start() {
		m_frontend = m_session.Terminal;
		m_running = true;
		OnStarting();
		m_thread = new Thread(IoThread);
		m_thread.IsBackground = true;
		m_thread.Name = Thread.CurrentThread.Name + StringLookup.GetString(130635);
		m_thread.Start();				
	}

	/// <summary>
	/// Only sets a flag; Execute is not interrupted.
	/// </summary>
	void ISshChannel.Stop() {
		m_stopRequested = true;
	}

	/// <summary>
	/// OnClosing runs on the caller's thread, not on the I/O thread.
	/// </summary>
	void ISshChannel.Abort() {
		m_forceQuit = true;
		OnClosing();
	}

	bool ISshChannel.Wait(int milliseconds) {
		return m_completedEvent.WaitOne(milliseconds, false);
	}

	public event EventHandler Completed;
	#endregion




	// main thread for handling IO in the session
	private void IoThread() {
		try {
			Execute();
		}
		catch (ObjectDisposedException ex) {
			// the session is stopping or has been closed, this is not a real error
			if (m_stopRequested || (ex is TerminatedException)) {
				m_transport.Log(LogLevel.Debug, StringLookup.GetString(130626), new object[0]);
			} else {
				ReportError(ex);
			}
			m_exitStatus = ExitStatusAborted;
		}
		catch (Exception ex) {
			ReportError(ex);
			m_exitStatus = ExitStatusAborted;
		}

		// Completed is raised before m_running is cleared and the event is set, so handlers still
		// see IsRunning as true.
		var eventHandler = Completed;
		if (eventHandler != null) {
			eventHandler(this, System.EventArgs.Empty);
		}
		m_running = false;
		m_completedEvent.Set();
	}

	
	protected virtual void Execute() {
		// default implementation
	}

	protected virtual void OnStarting() {
		// default implementation
	}

	protected virtual void OnClosing() {
		// default implementation
	}

	protected void ThrowIfClosed() {
		if (m_forceQuit) {
			throw new TerminatedException(StringLookup.GetString(130588));
		}
	}

	public void ResetLine() {
		ThrowIfClosed();
		m_frontend.HomeCursor();
		m_cursorPosition = 0;
	}

	#region Command output

	/// <summary>
	/// New lines are a single LF.
	/// </summary>
	private void WriteText(string text, bool newLine) {
		ThrowIfClosed();
		if (newLine) {
			text = text + '\n';
		}
		byte[] data = m_encoding.GetBytes(text);
		OutputStream.Write(data, 0, data.Length);
	}

	public void Write(string format, params object[] args) {
		// With no arguments the text is written verbatim, so braces in it need no escaping.
		if (args == null || args.Length == 0) {
			WriteText(format, false);
		} else {
			WriteText(StringUtilities.Format(format, args), false);
		}
	}

	public void WriteLine(string format, params object[] args) {
		if (args == null || args.Length == 0) {
			WriteText(format, true);
		} else {
			WriteText(StringUtilities.Format(format, args), true);
		}
	}

	/// <summary>
	/// ReadLine's echo of single characters goes through this overload, with the char boxed.
	/// </summary>
	public void Write(object value) {
		WriteText(value.ToString(), false);
	}

	public void WriteLine(object value) {
		WriteText(value.ToString(), true);
	}

	public void WriteLine() {
		WriteText("", true);
	}

	#endregion

	#region Line reader

	/// <summary>
	/// Index into m_commandLine where the next typed character goes; kept in step with the terminal
	/// cursor.
	/// </summary>
	private int m_cursorPosition;
	/// <summary>
	/// Set after ESC; a following '[' switches to m_waitForCommand, which collects parameter
	/// characters into m_commandName until a final letter or '~'.
	/// </summary>
	private bool m_waitForBracket;
	private bool m_waitForCommand;
	private readonly StringBuilder m_commandName = new StringBuilder();
	private readonly StringBuilder m_commandLine = new StringBuilder();
	private bool m_overwriteMode;

	/// <summary>
	/// Reads a line from the input stream.
	/// </summary>
	/// <returns>Line read from a command line</returns>
	public string ReadLine() {
		return ReadLine(false);
	}

	/// <summary>
	/// Reads a line from the input stream. When a terminal is attached,
	/// the line can be edited using cursor keys and the command history.
	/// </summary>
	/// <param name="masked">True to mask characters (example: when typing a password). False otherwise.</param>
	public string ReadLine(bool masked) {
		while (true) {// skip any invalid character sequences received
			char? c;

			// At end of stream, any partly typed line is returned; null comes back only when
			// nothing was pending.
			if ((c = ReadChar()) == null) {
				if (m_commandLine.Length == 0) {
					return null;
				}
				string partial_command = m_commandLine.ToString();
				m_commandLine.Length = 0;
				m_cursorPosition = 0;
				return partial_command;
			}

			// Without a terminal there is no echo, editing or history: CR or LF ends the line and
			// other control characters are dropped.
			if (m_frontend == null) {
				switch (c.Value) {
					case '\n':
					case '\r':
						string temp_command = m_commandLine.ToString();
						this.m_commandLine.Length = 0;
						return temp_command;
				}
				if (c.Value < ' ') {
					continue;
				}
				m_commandLine.Append(c.Value);
				continue;
			}

			if (m_waitForCommand) {
				// Only an ASCII letter or '~' ends a sequence; anything else, such as digits, is
				// appended to m_commandName.
				if ((c.Value == '~' || Char.IsLetter(c.Value)) && c.Value < 128) {	
					// final char of the sequence received
					m_waitForCommand = false;
					switch (c.Value) {
						case 'A':	// Up
							if (!masked) {
								if (m_commandHistory.Count > 0) {
									// Example: history ["ls","pwd"], typed "ab". The first Up
									// inserts "ab" at slot 0 and shows slot 1, "ls"; the next Up
									// shows "pwd"; two Downs bring back "ab".
									if (m_historyPosition == -1) {
										// we have just entered this history element.
										// Replace its current content with what we've been typing now
										HistoryInsertOrReorder(m_commandLine.ToString());
										m_historyPosition = 1;
										// When there is no older entry after the insert, the
										// position returns to 0 and the key does nothing.
										if (m_historyPosition >= m_commandHistory.Count) {
											m_historyPosition = 0;
											continue;
										}
									} else {
										// While at slot 0, edits to the current line are saved
										// before moving up.
										if (m_historyPosition == 0) {
											// store current command to the history element
											m_commandHistory[0] = m_commandLine.ToString();
										}
										// go up the history
										if (m_historyPosition < m_commandHistory.Count - 1) {
											m_historyPosition++;
										} else {
											continue;
										}
									}
									string history_command = m_commandHistory[m_historyPosition];
									// output the command
									ReplaceCommand(history_command);
								}
							}
							break;

						case 'B':	// Down
							if (!masked) {
								// Down stops at slot 0, the line that was being typed.
								if (m_historyPosition > 0) {
									m_historyPosition--;
									string history_command = m_commandHistory[m_historyPosition];
									// output the command
									ReplaceCommand(history_command);
								}
							}
							break;

						case 'C':	// Right
							if (m_cursorPosition < m_commandLine.Length) {
								m_cursorPosition++;
								m_frontend.MoveCursor(1);
							}
							break;

						case 'D':	// Left
							if (m_cursorPosition > 0) {
								m_cursorPosition--;
								m_frontend.MoveCursorBack(1);
							}
							break;

						case 'H':	// Home
							BeginCommand();
							break;

						case 'F':	// End
							EndCommand();
							break;

						case '~':	// Home, Insert, Delete, End and other keys
							string keyCode = m_commandName.ToString();
							if (keyCode == StringLookup.GetString(32134)) {	// Home
								BeginCommand();
							} else if (keyCode == StringLookup.GetString(130565)) {	// INS
								m_overwriteMode = !m_overwriteMode;		// toggle overwrite
							} else if (keyCode == StringLookup.GetString(130563)) {	// DEL
								if (m_cursorPosition < m_commandLine.Length) {
									// delete it
									m_commandLine.Remove(m_cursorPosition, 1);
									string tmp = m_commandLine.ToString();
									m_frontend.SaveCursor();
									// Redraws the tail plus one space to blank the now-stale last
									// cell; masked input is redrawn as stars.
									Write((masked ? "".PadLeft(tmp.Length - m_cursorPosition, '*') : tmp.Substring(m_cursorPosition)) + ' ');
									m_frontend.RestoreCursor();											
								}
							} else if (keyCode == StringLookup.GetString(130561)) {	// End
								EndCommand();
							}
							break;	// wait char

						default:
							// ignore the terminal character
							break;	// wait char
					}
				} else {

					// build command name
					m_commandName.Append(c.Value);
				}

				continue;	// read another character
			}

			// '[' only starts a sequence right after ESC; otherwise it is typed as an ordinary
			// character.
			if (c.Value == '[' && m_waitForBracket) {
				// got second initializer
				m_waitForBracket = false;
				m_waitForCommand = true;
				continue;
			}

			// special keys
			switch (c.Value) {
				case (char)27:	// escape
					m_commandName.Length = 0;
					m_waitForBracket = true;

					break;

				case '\r': {// enter

					WriteLine();
					// Trailing whitespace is trimmed; empty and masked lines are kept out of
					// history.
					string temp_command = this.m_commandLine.ToString().TrimEnd();
					this.m_commandLine.Length = 0;
					m_cursorPosition = 0;

					// do not store masked input to the history
					if (temp_command.Length > 0 && !masked) {
						HistoryInsertOrReorder(temp_command);
					}

					return temp_command;
				}

				case (char)8:	// backspace
				case (char)127:	// del
					if (m_cursorPosition > 0) {
						// is it the last char or do we have to repaint the control?
						if (m_cursorPosition == m_commandLine.Length) {
							m_cursorPosition--;
							m_frontend.EraseBack();
							m_commandLine.Remove(m_cursorPosition, 1);
						} else {
							m_cursorPosition--;
							m_commandLine.Remove(m_cursorPosition, 1);
							string tmp = m_commandLine.ToString();
							m_frontend.MoveCursorBack(1);
							m_frontend.SaveCursor(); // save cursor position here
							Write((masked ? "".PadLeft(tmp.Length - m_cursorPosition, '*') : tmp.Substring(m_cursorPosition)) + ' ');  // draw new from cursor, empty after
							m_frontend.RestoreCursor(); // restore it back
						}
					}

					break;

				default:
					if (c.Value >= ' ') {
						if (m_cursorPosition == m_commandLine.Length) {
							m_commandLine.Append(c.Value);
							m_cursorPosition++;
							Write(masked ? '*' : c.Value);
						} else {
							// Overwrite mode, toggled by Insert, replaces the character under the
							// cursor instead of shifting the tail.
							if (m_overwriteMode) {
								m_commandLine[m_cursorPosition] = c.Value;
								m_cursorPosition++;
								Write(masked ? '*' : c.Value);
							} else {
								// Insert mode echoes the character, then redraws the shifted tail
								// and puts the cursor back.
								m_commandLine.Insert(m_cursorPosition, c.Value);
								m_cursorPosition++;
								var tmp = m_commandLine.ToString();
								Write(masked ? '*' : c.Value);
								m_frontend.SaveCursor();
								Write((masked ? "".PadLeft(tmp.Length - m_cursorPosition, '*') : tmp.Substring(m_cursorPosition)));
								m_frontend.RestoreCursor();
							}
						}
					}

					break;
			}
		}
	}

	private void BeginCommand() {
		if (m_cursorPosition != 0) {
			m_frontend.MoveCursorBack(m_cursorPosition);
			m_cursorPosition = 0;
		}
	}

	private void EndCommand() {
		if (m_cursorPosition != m_commandLine.Length) {
			m_frontend.MoveCursor(m_commandLine.Length - m_cursorPosition);
			m_cursorPosition = m_commandLine.Length;
		}
	}

	/// <summary>
	/// Pads the new text to the old length so leftover characters are blanked. Example: old
	/// "hello", new "ls" writes "ls   ", leaves the cursor at 5, and EndCommand passes MoveCursor
	/// -3.
	/// </summary>
	private void ReplaceCommand(string newCommand) {
		BeginCommand();
		string line = newCommand.PadRight(m_commandLine.Length);
		Write(line);
		m_commandLine.Length = 0;
		m_commandLine.Append(newCommand);
		m_cursorPosition = line.Length;
		EndCommand();
	}

	/// <summary>
	/// Leaving browsing mode resets the position. An empty slot 0 left by Up is reused: it is
	/// dropped if it would repeat slot 1, otherwise overwritten. Otherwise the line goes to the
	/// front unless it equals the head, and the oldest entry is dropped past 64 items. Repeats
	/// deeper in the list are kept.
	/// </summary>
	private void HistoryInsertOrReorder(string s) {
		m_historyPosition = -1;
		if (m_commandHistory.Count >= 2) {
			int commandSize = m_commandHistory[0].Length;
			if (commandSize == 0) {
				if (m_commandHistory[1] == s) {
					m_commandHistory.RemoveAt(0);
					return;
				}
				m_commandHistory[0] = s;
				return;
			}
		}
		// move it to the first position
		if ((m_commandHistory.Count == 0) || (m_commandHistory[0] != s)) {
			m_commandHistory.Insert(0, s);
			if (m_commandHistory.Count > HistoryMaximumItems) {
				m_commandHistory.RemoveAt(m_commandHistory.Count - 1);
			}
		}
	}

	private const int HistoryMaximumItems = 64;

	/// <summary>
	/// Reads one byte at a time and returns null at end of stream. The decoder returns zero
	/// characters until a multi-byte sequence is complete, so the loop keeps reading.
	/// </summary>
	public char? ReadChar() {
		var buffer = new byte[1];
		var bufferChar = new char[1];
		while (true) {
			int characterValue = InputStream.ReadByte();

			if (characterValue < 0) {
				return null;
			}

			buffer[0] = (byte)characterValue;

			if ((m_decoder ?? (m_decoder = m_encoding.GetDecoder())).GetChars(buffer, 0, 1, bufferChar, 0) == 0) {
				continue;
			}

			return bufferChar[0];
		}
	}

	#endregion

	/// <summary>
	/// Derives from ObjectDisposedException so IoThread's first catch handles an abort as a normal
	/// shutdown.
	/// </summary>
	private class TerminatedException : ObjectDisposedException
	{
		public TerminatedException(string message) : base(message) {
		}
	}
}
