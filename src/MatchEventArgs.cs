/*
 * Carries one access request to the host's authenticating handlers, which decide whether it is
 * matched; the decision is read back through IsMatched. Matching starts as true, and each call
 * replaces the previous decision.
 */
using System;

public class MatchEventArgs : EventArgs
{
	private readonly ThreadSession session;

	private readonly UserHomeAccount account;

	private readonly MappedPath path;

	private readonly ActionFlags flags;

	private readonly FileActionKind kind;

	private bool matched;

	public ThreadSession Session => session;

	public string FileName => path.BasePath;

	public string DisplayName => path.ResolvedPath;

	public UserHomeAccount Channel => account;

	internal bool IsMatched => matched;

	public FileActionKind Kind => kind;

	public ActionFlags Flags => flags;

	internal MatchEventArgs(ThreadSession session, UserHomeAccount account, MappedPath path, ActionFlags flags, FileActionKind kind)
	{
		this.session = session;
		this.account = account;
		this.path = path;
		matched = true;
		this.flags = flags;
		this.kind = kind;
	}

	public void Match()
	{
		matched = true;
	}

	/// <summary>
	/// Matches only if every requested flag is allowed; requesting Upload|Create with only Upload
	/// allowed leaves Create set, so matched becomes false.
	/// </summary>
	public void MatchFlags(ActionFlags allowed)
	{
		matched = (~allowed & flags) == 0;
	}

	public void Unmatch()
	{
		matched = false;
	}

	/// <summary>
	/// Matches unless any requested flag is in the denied set.
	/// </summary>
	public void MatchMask(ActionFlags denied)
	{
		matched = (denied & flags) == 0;
	}
}
