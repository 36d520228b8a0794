/*
 * Read-only event data giving handlers the session, account, both forms of the mapped path and a
 * byte length.
 */
using System;

public class ProgressEventArgs : EventArgs
{
	private readonly ThreadSession session;

	private readonly UserHomeAccount account;

	private readonly MappedPath path;

	private readonly long length;

	public ThreadSession Session => session;

	public string FileName => path.BasePath;

	public string DisplayName => path.ResolvedPath;

	public UserHomeAccount Channel => account;

	public long Length => length;

	internal ProgressEventArgs(ThreadSession session, UserHomeAccount account, MappedPath path, long length)
	{
		this.session = session;
		this.account = account;
		this.path = path;
		this.length = length;
	}
}
