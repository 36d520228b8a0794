/*
 * Runs one shell file command by name against the session's file system, turning each argument
 * into a path under the working directory. Execute picks the handler and, once it returns or
 * throws, turns the shared errorMessage and exitStatus fields into the session's printed error and
 * exit status. Copy and move go through Transfer, which may clear an existing target with
 * RemoveItem. RemoveItem and ListItems use SplitPattern to expand a wildcard in the last path
 * segment through the file system's enumerator.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rebex.IO;

/// <summary>
/// Runs file system commands (listing, copying, moving, removing and creating directories) for a shell session.
/// </summary>
internal class FileCommand : TerminalSessionBase
{
	/// <summary>
	/// Exit status for usage and item errors found by the handlers. ErrorStatus is used for thrown
	/// exceptions and for any error message left without a status.
	/// </summary>
	private const int FailureStatus = 1;
	private const int ErrorStatus = 127;

	private static readonly char[] wildcards = new[] { '*', '?' };

	private readonly ISshSession session;
	private readonly string commandName;
	private readonly CommandLineParser parser;
	private readonly ISshTransport transport;
	private readonly string currentDirectory;
	private readonly IFileSystem fileSystem;
	private readonly PathSyntax pathSyntax;
	/// <summary>
	/// Set by a handler to report a failure; Execute prints it after the handler returns, and no
	/// further output follows from that handler.
	/// </summary>
	private string errorMessage;
	private int exitStatus;
	/// <summary>
	/// Holds one or two characters, so a path syntax with a distinct alternate separator splits on
	/// either.
	/// </summary>
	private readonly char[] separators;

	private string SplitPattern(string remotePath, out string pattern)
	{
		var index = remotePath.LastIndexOfAny(separators);

		var wildcardIndex = remotePath.IndexOfAny(wildcards, index + 1);
		var wildcardMaxIndex = wildcardIndex;
		if (wildcardMaxIndex <= index)
		{
			pattern = null;
			return remotePath;
		}

		pattern = remotePath.Substring(index + 1);
		// A pattern right under the root keeps the root separator as its folder.
		remotePath = remotePath.Substring(0, index == 0 ? 1 : index);
		return remotePath;
	}

	/// <summary>
	/// Working directory, file system and path syntax are read from the session once here, so a
	/// later change to the session's directory does not affect a running command.
	/// </summary>
	public FileCommand(ISshSession owner, string commandName, CommandLineParser args) : base(owner)
	{
		this.session = owner;
		this.commandName = commandName;
		this.parser = args;

		this.transport = owner.Transport;
		this.currentDirectory = owner.CurrentDirectory;
		this.fileSystem = owner.FileSystem;
		this.pathSyntax = this.fileSystem.GetPathSyntax();
		this.separators = (pathSyntax.Separator != pathSyntax.AltSeparator) ? new[] { pathSyntax.Separator, pathSyntax.AltSeparator } : new[] { pathSyntax.Separator };
	}

	/// <summary>
	/// Compares the command name with looked-up strings and calls the matching handler; two names
	/// both lead to ListItems, and a name that matches none runs nothing and exits with status 0.
	/// </summary>
	protected override void Execute()
	{
		try
		{
			string name = this.commandName;
			if (name != null)
			{
				if (name == StringLookup.GetString(129392) || name == StringLookup.GetString(129389))
					this.ListItems();
				else if (name == StringLookup.GetString(129385))
					this.RemoveItems();
				else if (name == StringLookup.GetString(129382))
					this.MoveItems();
				else if (name == StringLookup.GetString(129379))
					this.CopyItems();
				else if (name == StringLookup.GetString(129376))
					this.CreateDirectories();
				else if (name == StringLookup.GetString(129306))
					this.RemoveDirectories();
				else if (name == StringLookup.GetString(129300))
					this.ReportUnsupported();
			}
		}
		catch (Exception e)
		{
			// Trailing spaces, newlines and periods are trimmed from the exception text before it
			// is appended after the command name.
			this.errorMessage = StringLookup.GetString(129293) + commandName + StringLookup.GetString(129282) + e.Message.TrimEnd(' ', '\n', '.');
			this.exitStatus = ErrorStatus;
		}

		if (this.errorMessage != null)
		{
			this.WriteLine(StringLookup.GetString(28806), new object[] { commandName, this.errorMessage });
			// Some handlers set errorMessage but leave exitStatus at 0, such as an existing target
			// without force or a source that equals its target; those still end with ErrorStatus
			// here.
			if (this.exitStatus == 0)
				this.exitStatus = ErrorStatus;
		}

		this.SetExitStatus(this.exitStatus);
	}

	private void ReportUnsupported()
	{
		this.errorMessage = StringLookup.GetString(129342);
	}

	private void CreateDirectories()
	{
		foreach (string arg in this.parser.Arguments)
		{
			string part = this.pathSyntax.Combine(this.currentDirectory, arg);
			this.fileSystem.CreateDirectory(part);
		}
	}

	private void RemoveDirectories()
	{
		foreach (string arg in this.parser.Arguments)
		{
			string part = this.pathSyntax.Combine(this.currentDirectory, arg);
			this.fileSystem.DeleteDirectory(part);
		}
	}

	private void CopyItems()
	{
		this.Transfer(false);
	}

	private void MoveItems()
	{
		this.Transfer(true);
	}

	private void Transfer(bool move)
	{
		// Counted before the destination is taken out of Arguments, so at least one source and one
		// destination are required.
		int argsLength = this.parser.Arguments.Count;

		if (argsLength < 2)
		{
			this.errorMessage = StringLookup.GetString(129497);
			this.exitStatus = FailureStatus;
			return;
		}

		string commandName = move ? StringLookup.GetString(129476) : StringLookup.GetString(129481);

		string destination = this.parser.FindOptionValue(StringLookup.GetString(129535));

		// When this option is given, the first argument is the destination; giving it together
		// with an explicit destination option is rejected.
		if (this.parser.FindOptionValue(StringLookup.GetString(130601)) != null)
		{
			if (destination != null)
			{
				this.errorMessage = StringLookup.GetString(129518);
				this.exitStatus = FailureStatus;
				return;
			}
			else
			{
				// Removing the destination from Arguments leaves only source paths for the loop
				// below.
				destination = this.parser.Arguments[0];
				this.parser.Arguments.RemoveAt(0);
			}
		}

		if (destination == null)
		{
			// the last argument is the destination
			int index = this.parser.Arguments.Count - 1;
			destination = this.parser.Arguments[index];
			this.parser.Arguments.RemoveAt(index);
		}

		bool verbose = this.parser.FindOptionValue(StringLookup.GetString(129437)) != null || this.parser.FindOptionValue(StringLookup.GetString(129435)) != null;

		bool force = this.parser.FindOptionValue(StringLookup.GetString(130599)) != null || this.parser.FindOptionValue(StringLookup.GetString(129427)) != null;

		bool noOverwrite = this.parser.FindOptionValue(StringLookup.GetString(129421)) != null || this.parser.FindOptionValue(StringLookup.GetString(129419)) != null;

		// resolve destination
		string originalDestination = destination;
		destination = this.pathSyntax.Combine(this.currentDirectory, destination);

		ItemInfo destinationInfo = this.fileSystem.GetItemInfo(destination);

		// With two or more sources each one is placed inside the destination, so it has to exist
		// already as a directory.
		if (this.parser.Arguments.Count > 1)
		{
			// multiple sources must target an existing directory
			if (destinationInfo == null || destinationInfo.ItemType != ItemType.Directory)
			{
				this.errorMessage = StringUtilities.Format(StringLookup.GetString(129471), new object[] { commandName, destination });
				this.exitStatus = FailureStatus;
				return;
			}
		}

		// An existing destination has to be a directory or have the zero item type; any other type
		// stops the command and its lowercased type name goes into the message.
		if (destinationInfo != null && destinationInfo.ItemType != ItemType.Directory && destinationInfo.ItemType != 0)
		{
			this.errorMessage = StringUtilities.Format(StringLookup.GetString(129619), new object[] { commandName, destination, destinationInfo.ItemType.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture) });
			this.exitStatus = FailureStatus;
			return;
		}

		foreach (string sourcePath in this.parser.Arguments)
		{
			string path = this.pathSyntax.Combine(this.currentDirectory, sourcePath);

			ItemInfo info = this.fileSystem.GetItemInfo(path);
			if (info == null)
			{
				this.errorMessage = StringUtilities.Format(StringLookup.GetString(129651), new object[] { commandName, path });
				this.exitStatus = FailureStatus;
				return;
			}

			// Without a directory destination the source is renamed to the destination path
			// itself, so "cp a.txt b.txt" targets b.txt.
			string newResourcePath = destination;

			switch (info.ItemType)
			{
				case ItemType.File:
					{
						// add the source name if the destination is a directory
						if (destinationInfo != null && destinationInfo.ItemType == ItemType.Directory)
						{
							newResourcePath = this.pathSyntax.Combine(destination, info.Name);
						}

						// Copying or moving a file onto itself stops the command and leaves
						// exitStatus at 0, which Execute then raises to ErrorStatus.
						if (path == newResourcePath)
						{
							this.errorMessage = StringUtilities.Format(StringLookup.GetString(129543), new object[] { commandName, sourcePath, originalDestination });
							return;
						}
					}
					break;
				case ItemType.Directory:
					{
						// A directory source with no existing destination is copied or moved to
						// the destination name itself.
						if (destinationInfo != null)
						{
							// need both types to be the same
							if (destinationInfo.ItemType != ItemType.Directory)
							{
								this.errorMessage = StringUtilities.Format(StringLookup.GetString(129573), new object[] { commandName, path });
								this.exitStatus = FailureStatus;
								return;
							}

							newResourcePath = this.pathSyntax.Combine(destination, info.Name);
						}

						// avoid recursion
						if (path == newResourcePath || path == destination)
						{
							this.errorMessage = StringUtilities.Format(StringLookup.GetString(129730), new object[] { commandName, sourcePath, originalDestination });
							return;
						}
					}
					break;
				default:
					{
						this.errorMessage = StringUtilities.Format(StringLookup.GetString(129683), new object[] { commandName, path, info.ItemType.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture) });
						this.exitStatus = FailureStatus;
						return;
					}
			}

			// An existing target is either removed first or reported as an error; a false result
			// stops the loop, so earlier sources stay copied or moved.
			if (!this.PrepareTarget(commandName, path, newResourcePath, verbose, force, noOverwrite))
				return;

			if (move)
			{
				this.fileSystem.MoveItem(path, newResourcePath);
			}
			else
			{
				this.fileSystem.CopyItem(path, newResourcePath);
			}

			if (verbose)
			{
				this.WriteLine(StringUtilities.Format(StringLookup.GetString(129722), new object[] { commandName, path, newResourcePath }), new object[0]);
			}
		}
	}

	/// <summary>
	/// Returns true when newResourcePath does not exist. If it exists, it is removed forcibly and
	/// recursively only when force is set and noOverwrite is not; otherwise an error message is set
	/// and false is returned.
	/// </summary>
	private bool PrepareTarget(string commandName, string path, string newResourcePath, bool verbose, bool force, bool noOverwrite)
	{
		ItemInfo existing = this.fileSystem.GetItemInfo(newResourcePath);
		if (existing == null)
			return true;

		if (!noOverwrite && force)
			return this.RemoveItem(newResourcePath, existing, verbose, true, true);

		this.errorMessage = StringUtilities.Format(StringLookup.GetString(129707), new object[] { commandName, path, newResourcePath });
		return false;
	}

	private void RemoveItems()
	{
		bool verbose = this.parser.FindOptionValue(StringLookup.GetString(129437)) != null || this.parser.FindOptionValue(StringLookup.GetString(129435)) != null;

		bool force = this.parser.FindOptionValue(StringLookup.GetString(130599)) != null || this.parser.FindOptionValue(StringLookup.GetString(129427)) != null;

		// Any of three options turns on recursive removal.
		bool recursive = this.parser.FindOptionValue(StringLookup.GetString(124223)) != null || this.parser.FindOptionValue(StringLookup.GetString(129917)) != null || this.parser.FindOptionValue(StringLookup.GetString(129915)) != null;

		if (this.parser.Arguments.Count == 0)
		{
			this.errorMessage = StringLookup.GetString(129497);
			this.exitStatus = FailureStatus;
			return;
		}

		// Each argument is removed in order; the first failure sets FailureStatus and the
		// remaining arguments are left in place.
		foreach (string arg in this.parser.Arguments)
		{
			string path = this.pathSyntax.Combine(this.currentDirectory, arg);
			if (!this.RemoveItem(path, null, verbose, force, recursive))
			{
				this.exitStatus = FailureStatus;
				return;
			}
		}
	}

	/// <summary>
	/// Removes one item, or every match when the last path segment holds a wildcard. Returns false
	/// with errorMessage set on the first failure. itemInfo, the item's own info, may be passed in
	/// when the caller already has it, which saves a lookup.
	/// </summary>
	private bool RemoveItem(string name, ItemInfo itemInfo, bool verbose, bool force, bool recursive)
	{
		// handle wildcards
		string pattern;
		name = this.SplitPattern(name, out pattern);

		// With a wildcard, each match is removed by a recursive call that passes the enumerated
		// info, so no second lookup is made. Matches with either of two looked-up names are
		// skipped.
		if (pattern != null)
		{
			ItemInfo folderHint = null;

			var enumerator = this.fileSystem.EnumerateItems(name, pattern);
			try
			{
				ItemInfo info;

				while ((info = enumerator.ReadNext()) != null)
				{
					string entryName = info.Name;
					if (entryName == StringLookup.GetString(18389) || entryName == StringLookup.GetString(48700))
						continue;

					// Without recursion, matched directories are skipped rather than failing at
					// once, so files matched by the same pattern are still removed.
					if (!recursive && info.ItemType == ItemType.Directory)
					{
						// remember the first folder we found
						if (folderHint == null)
						{
							folderHint = info;
						}
						continue;
					}

					string entryPath = this.pathSyntax.Combine(name, entryName);

					if (!this.RemoveItem(entryPath, info, verbose, force, recursive))
					{
						// stop on the first failure
						return false;
					}
				}
			}
			finally
			{
				// Runs even when a nested removal returns false or throws, so the enumerator is
				// always released.
				enumerator.Dispose3(true);
			}

			// A non-recursive run that skipped a directory continues below with the first one
			// found as its target, so the directory check reports an error naming it.
			if (recursive || folderHint == null)
				return true;

			name = this.pathSyntax.Combine(name, StringLookup.GetString(129905) + folderHint.Name);
			itemInfo = folderHint;
		}

		if (itemInfo == null)
		{
			itemInfo = this.fileSystem.GetItemInfo(name);
		}

		if (itemInfo == null)
		{
			this.errorMessage = StringLookup.GetString(129901) + name + StringLookup.GetString(129821);
			return false;
		}

		// Reparse points are refused outright, even with force, so removal does not follow a link
		// into other content.
		if ((itemInfo.Flags & Permission.ReparsePoint) != 0)
		{
			this.errorMessage = StringLookup.GetString(129901) + name + StringLookup.GetString(129792);
			return false;
		}

		if (!force && (itemInfo.Flags & Permission.ReadOnly) != 0)
		{
			this.errorMessage = StringLookup.GetString(129901) + name + StringLookup.GetString(129834);
			return false;
		}

		switch (itemInfo.ItemType)
		{
			case ItemType.File:
				{
					this.fileSystem.DeleteFile(name);

					if (verbose)
						this.WriteLine(StringLookup.GetString(130010) + name + StringLookup.GetString(130000), new object[0]);
				}
				break;
			case ItemType.Directory:
				{
					if (!recursive)
					{
						this.errorMessage = StringLookup.GetString(129901) + name + StringLookup.GetString(129998);
						return false;
					}

					// Combining with an empty segment and then adding a separator and a looked-up
					// name gives a path beneath the directory; its contents are removed first
					// because the directory is deleted only after them.
					string contentsPattern = this.pathSyntax.Combine(name, "");
					contentsPattern = contentsPattern + this.pathSyntax.Separator + StringLookup.GetString(48888);

					// remove the contents first
					if (!this.RemoveItem(contentsPattern, null, verbose, force, recursive))
						return false;

					this.fileSystem.DeleteDirectory(name);

					if (verbose)
						this.WriteLine(StringLookup.GetString(130010) + name + StringLookup.GetString(130000), new object[0]);
				}
				break;
			default:
				{
					this.errorMessage = StringLookup.GetString(129901) + name + StringLookup.GetString(130044) + itemInfo.ItemType.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
					return false;
				}
		}
		return true;
	}

	private void ListItems()
	{
		string outputFormat;
		this.session.Environment.TryGetValue(StringLookup.GetString(130619), out outputFormat);

		bool largeSizes;
		// Large sizes are used only when the session variable exists and starts with a looked-up
		// prefix; a missing variable leaves the flag false.
		if (outputFormat != null && outputFormat.StartsWith(StringLookup.GetString(130608)))
		{
			largeSizes = true;
		}
		else
		{
			largeSizes = false;
		}

		int sizeRound = 0;
		// The first option gives size rounding mode 2 and wins over the second, which gives mode
		// 1; without either, mode is 0.
		if (this.parser.FindOptionValue(StringLookup.GetString(130037)) != null)
		{
			sizeRound = 2;
		}
		else if (this.parser.FindOptionValue(StringLookup.GetString(130027)) != null)
		{
			sizeRound = 1;
		}

		IEnumerable<string> patterns;

		if (this.parser.Arguments.Count == 0)
		{
			// list the current directory
			patterns = new[] { this.currentDirectory };
		}
		else
		{
			patterns = this.parser.Arguments;
		}

		// Taken once, so every line of this listing is formatted against the same current time.
		DateTime date = DateTime.Now;
		var output = new StringBuilder();

		foreach (string arg in patterns)
		{
			string pathOrPattern = this.pathSyntax.Combine(this.currentDirectory, arg);

			string pattern;
			pathOrPattern = this.SplitPattern(pathOrPattern, out pattern);
			if (pattern == null)
			{
				ItemInfo info = this.fileSystem.GetItemInfo(pathOrPattern);
				// Arguments that do not exist are skipped silently, with no error and no change to
				// the exit status.
				if (info == null)
					continue;

				// A single non-directory item is printed as one line; a directory falls through
				// and its contents are listed with a looked-up pattern.
				if (info.ItemType != ItemType.Directory)
				{
					output.Length = 0;
					PathFormatter.AppendListing(output, info, date, largeSizes, this.transport.UserName, sizeRound);
					output.Append('\n');
					this.Write(output.ToString(), new object[0]);
					continue;
				}

				pattern = StringLookup.GetString(48888);
			}

			var enumerator = this.fileSystem.EnumerateItems(pathOrPattern, pattern);
			try
			{
				ItemInfo info;

				while ((info = enumerator.ReadNext()) != null)
				{
					// Two entry names are hidden only in rounding mode 0, so they are listed when
					// either size option is given.
					if (sizeRound == 0)
					{
						string n = info.Name;
						if (n != null)
						{
							if (n == StringLookup.GetString(18389))
								continue;
							if (n == StringLookup.GetString(48700))
								continue;
						}
					}

					// The builder is emptied and reused for each line, and each line is written as
					// soon as it is formatted.
					output.Length = 0;
					PathFormatter.AppendListing(output, info, date, largeSizes, this.transport.UserName, sizeRound);
					output.Append('\n');
					this.Write(output.ToString(), new object[0]);
				}
			}
			finally
			{
				enumerator.Dispose3(true);
			}
		}
	}
}
