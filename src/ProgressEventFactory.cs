/*
 * Converts between two families of problem-reaction enums, computes a clamped progress percentage
 * and a per-step code, and packs transfer and problem details into integer-keyed dictionaries that
 * GetOrDefault reads back by casting an ErrorCode to the same integer key. BuildProblemData uses
 * the three private converters: a single batch reaction is split into a transfer reaction plus an
 * overwrite condition, and a flag set of possible reactions is rebuilt bit by bit. ToBatchReaction
 * goes the other way, recombining a reaction and a condition. The builders share key numbers, so
 * 14 holds the user state in all four and 2 holds the state object in the three event builders.
 */
using System;
using System.Collections.Generic;
using Rebex.IO;
using Rebex;

internal class ProgressEventFactory {
	/// <summary>
	/// Compared against the action cast to int; for that action GetExitCode ignores percent
	/// entirely.
	/// </summary>
	private const int ActionWithoutProgress = 4;
	/// <summary>
	/// Cast from a raw value rather than named; ToPossibleReactions sets it for the Append flag.
	/// </summary>
	private const Rebex.IO.TransferProblemReaction AppendReaction = (Rebex.IO.TransferProblemReaction)0x8000;

	/// <summary>
	/// Clamps to the range 0 to 100. A negative total gives 0, and current reaching total gives
	/// 100, so total 0 with current 0 gives 100. Example: current 2500 and total 10000 give 25.0; a
	/// negative current gives 0.
	/// </summary>
	public static double CalculatePercent(long current, long total) {
		if (total < 0) {
			return 0.0;
		}
		if (current >= total) {
			return 100.0;
		}
		double percent = 100.0 * current / total;
		if (percent >= 100.0) {
			return 100.0;
		}
		if (percent <= 0.0) {
			return 0.0;
		}
		return percent;
	}
	/// <summary>
	/// When action equals ActionWithoutProgress, Destination or Source gives 100 and every other
	/// step 0. For other actions the listed verification steps give 0 and any remaining step gives
	/// percent truncated toward zero, so 99.9 gives 99.
	/// </summary>
	public static int GetExitCode(Rebex.IO.TransferAction action, VerificationStep step, double percent) {
		if ((int)action == ActionWithoutProgress) {
			switch(step) {
			case VerificationStep.Destination: case VerificationStep.Source:
			return 100;
			default:
			return 0;
			}
		}
		switch(step) {
		case VerificationStep.Both: case VerificationStep.Size: case VerificationStep.Checksum: case VerificationStep.ChecksumSent: case VerificationStep.ChecksumReceived:
		return 0;
		default:
		return (int)(percent);
		}
	}
	/// <summary>
	/// Returns the default only when data is not a Dictionary&lt;int, object&gt;, null included; a
	/// missing key makes the indexer throw KeyNotFoundException, and a stored value of another type
	/// makes the cast throw.
	/// </summary>
	public static T0 GetOrDefault<T0>(object data, ErrorCode key) {
		Dictionary<int, object> values = data as Dictionary<int, object>;
		if (null != values) {
			return (T0)values[(int)key];
		}
		return default(T0);
	}
	/// <summary>
	/// Overwrite is the only reaction whose result also depends on condition; an unknown condition,
	/// or a reaction without a case, throws InvalidOperationException. Passing the outputs of
	/// ToTransferReaction and ToOverwriteCondition for a batch reaction ToTransferReaction accepts
	/// gives that batch reaction back, e.g. OverwriteIfOlder becomes Overwrite and Older, then
	/// OverwriteIfOlder again.
	/// </summary>
	public static Rebex.IO.BatchProblemReactions ToBatchReaction(Rebex.IO.TransferProblemReaction reaction, Rebex.IO.OverwriteCondition condition) {
		switch(reaction) {
		case Rebex.IO.TransferProblemReaction.Cancel:
		return Rebex.IO.BatchProblemReactions.Cancel;
		case Rebex.IO.TransferProblemReaction.Fail:
		return Rebex.IO.BatchProblemReactions.Fail;
		case Rebex.IO.TransferProblemReaction.Skip:
		return Rebex.IO.BatchProblemReactions.Skip;
		case Rebex.IO.TransferProblemReaction.Retry:
		return Rebex.IO.BatchProblemReactions.Retry;
		case Rebex.IO.TransferProblemReaction.Overwrite:
		switch(condition) {
		case Rebex.IO.OverwriteCondition.None:
		return Rebex.IO.BatchProblemReactions.Overwrite;
		case Rebex.IO.OverwriteCondition.SizeDiffers:
		return Rebex.IO.BatchProblemReactions.OverwriteIfDifferentSize;
		case Rebex.IO.OverwriteCondition.Older:
		return Rebex.IO.BatchProblemReactions.OverwriteIfOlder;
		case Rebex.IO.OverwriteCondition.ChecksumDiffers:
		return Rebex.IO.BatchProblemReactions.OverwriteIfDifferentChecksum;
		default:
		throw new System.InvalidOperationException(StringLookup.GetString(33736));
		}
		case Rebex.IO.TransferProblemReaction.Rename:
		return Rebex.IO.BatchProblemReactions.Rename;
		case Rebex.IO.TransferProblemReaction.Resume:
		return Rebex.IO.BatchProblemReactions.Resume;
		case Rebex.IO.TransferProblemReaction.FollowLink:
		return Rebex.IO.BatchProblemReactions.FollowLink;
		default:
		throw new System.InvalidOperationException(StringLookup.GetString(33772));
		}
	}
	/// <summary>
	/// All four overwrite variants collapse to Overwrite, losing the condition, which
	/// ToOverwriteCondition recovers. Any other value, Append included, throws
	/// NotImplementedException.
	/// </summary>
	private static Rebex.IO.TransferProblemReaction ToTransferReaction(Rebex.IO.BatchProblemReactions reaction) {
		switch(reaction) {
		case Rebex.IO.BatchProblemReactions.Cancel:
		return Rebex.IO.TransferProblemReaction.Cancel;
		case Rebex.IO.BatchProblemReactions.Fail:
		return Rebex.IO.TransferProblemReaction.Fail;
		case Rebex.IO.BatchProblemReactions.Skip:
		return Rebex.IO.TransferProblemReaction.Skip;
		case Rebex.IO.BatchProblemReactions.Retry:
		return Rebex.IO.TransferProblemReaction.Retry;
		case Rebex.IO.BatchProblemReactions.Overwrite: case Rebex.IO.BatchProblemReactions.OverwriteIfOlder: case Rebex.IO.BatchProblemReactions.OverwriteIfDifferentSize: case Rebex.IO.BatchProblemReactions.OverwriteIfDifferentChecksum:
		return Rebex.IO.TransferProblemReaction.Overwrite;
		case Rebex.IO.BatchProblemReactions.Rename:
		return Rebex.IO.TransferProblemReaction.Rename;
		case Rebex.IO.BatchProblemReactions.Resume:
		return Rebex.IO.TransferProblemReaction.Resume;
		case Rebex.IO.BatchProblemReactions.FollowLink:
		return Rebex.IO.TransferProblemReaction.FollowLink;
		default:
		throw new System.NotImplementedException(StringLookup.GetString(33690));
		}
	}
	/// <summary>
	/// Treats the input as a flag set: each recognised bit is moved into the result and cleared,
	/// and any bit left over throws. Example: Skip | OverwriteIfDifferentSize gives Overwrite |
	/// Skip; a zero input gives zero.
	/// </summary>
	private static Rebex.IO.TransferProblemReaction ToPossibleReactions(Rebex.IO.BatchProblemReactions reactions) {
		// Any one of these four sets Overwrite once, since the output has no way to say which
		// condition applied.
		const Rebex.IO.BatchProblemReactions overwriteReactions = Rebex.IO.BatchProblemReactions.Overwrite | Rebex.IO.BatchProblemReactions.OverwriteIfOlder | Rebex.IO.BatchProblemReactions.OverwriteIfDifferentSize | Rebex.IO.BatchProblemReactions.OverwriteIfDifferentChecksum;
		Rebex.IO.TransferProblemReaction result = 0;
		if ((reactions & overwriteReactions) != 0) {
			result |= Rebex.IO.TransferProblemReaction.Overwrite;
			reactions &= ~overwriteReactions;
		}
		if ((reactions & Rebex.IO.BatchProblemReactions.Cancel) != 0) {
			result |= Rebex.IO.TransferProblemReaction.Cancel;
			reactions &= ~Rebex.IO.BatchProblemReactions.Cancel;
		}
		if ((reactions & Rebex.IO.BatchProblemReactions.Fail) != 0) {
			result |= Rebex.IO.TransferProblemReaction.Fail;
			reactions &= ~Rebex.IO.BatchProblemReactions.Fail;
		}
		if ((reactions & Rebex.IO.BatchProblemReactions.Skip) != 0) {
			result |= Rebex.IO.TransferProblemReaction.Skip;
			reactions &= ~Rebex.IO.BatchProblemReactions.Skip;
		}
		if ((reactions & Rebex.IO.BatchProblemReactions.Retry) != 0) {
			result |= Rebex.IO.TransferProblemReaction.Retry;
			reactions &= ~Rebex.IO.BatchProblemReactions.Retry;
		}
		if ((reactions & Rebex.IO.BatchProblemReactions.Rename) != 0) {
			result |= Rebex.IO.TransferProblemReaction.Rename;
			reactions &= ~Rebex.IO.BatchProblemReactions.Rename;
		}
		if ((reactions & Rebex.IO.BatchProblemReactions.Resume) != 0) {
			result |= Rebex.IO.TransferProblemReaction.Resume;
			reactions &= ~Rebex.IO.BatchProblemReactions.Resume;
		}
		if ((reactions & Rebex.IO.BatchProblemReactions.FollowLink) != 0) {
			result |= Rebex.IO.TransferProblemReaction.FollowLink;
			reactions &= ~Rebex.IO.BatchProblemReactions.FollowLink;
		}
		if ((reactions & Rebex.IO.BatchProblemReactions.Append) != 0) {
			result |= AppendReaction;
			reactions &= ~Rebex.IO.BatchProblemReactions.Append;
		}
		if (0 != reactions) {
			throw new System.NotImplementedException(StringLookup.GetString(33725));
		}
		return result;
	}
	/// <summary>
	/// Plain Overwrite and every reaction that is not an overwrite give None.
	/// </summary>
	private static Rebex.IO.OverwriteCondition ToOverwriteCondition(Rebex.IO.BatchProblemReactions reaction) {
		switch(reaction) {
		case Rebex.IO.BatchProblemReactions.OverwriteIfOlder:
		return Rebex.IO.OverwriteCondition.Older;
		case Rebex.IO.BatchProblemReactions.OverwriteIfDifferentSize:
		return Rebex.IO.OverwriteCondition.SizeDiffers;
		case Rebex.IO.BatchProblemReactions.OverwriteIfDifferentChecksum:
		return Rebex.IO.OverwriteCondition.ChecksumDiffers;
		default:
		return Rebex.IO.OverwriteCondition.None;
		}
	}
	/// <summary>
	/// Keys must stay unique, since Add throws on a duplicate. Keys 21 and 26 both come from Reaction,
	/// as reaction and as condition. A Reaction outside ToTransferReaction's cases makes the whole
	/// build throw.
	/// </summary>
	public static Dictionary<int, object> BuildProblemData(ProblemReport report) {
		Dictionary<int, object> data = new Dictionary<int, object>();
		data.Add(1, report.LocalPath);
		data.Add(15, report.Exception);
		data.Add(16, report.ProblemType);
		data.Add(19, report.RemotePath);
		data.Add(17, report.LocalItem);
		data.Add(20, report.RemoteItem);
		data.Add(18, report.Action);
		data.Add(21, ToTransferReaction(report.Reaction));
		data.Add(22, ToPossibleReactions(report.PossibleReactions));
		data.Add(26, ToOverwriteCondition(report.Reaction));
		data.Add(25, report.Item);
		data.Add(23, report.InvalidCharacters);
		data.Add(27, report.ItemOptions);
		data.Add(14, report.UserState);
		return data;
	}
	/// <summary>
	/// Carries totals only, without per-file progress; LocalPath and RemotePath use keys 1 and 3 as
	/// in CreateProgressArgs, while BuildProblemData stores RemotePath under 19.
	/// </summary>
	public static Dictionary<int, object> CreateStartedArgs(Rebex.IO.TraversingState state, TransferState transfer) {
		Dictionary<int, object> data = new Dictionary<int, object>();
		data.Add(2, state);
		data.Add(1, transfer.LocalPath);
		data.Add(3, transfer.RemotePath);
		data.Add(7, transfer.FilesTotal);
		data.Add(10, transfer.BytesTotal);
		data.Add(14, transfer.UserState);
		return data;
	}
	/// <summary>
	/// exitCode is stored under key 12 as given; bytesTransferred is used only for the percent and
	/// is not stored itself.
	/// </summary>
	public static Dictionary<int, object> CreateProgressArgs(Rebex.IO.TransferProgressState state, TransferState transfer, long bytesTransferred, int exitCode) {
		Dictionary<int, object> data = new Dictionary<int, object>();
		data.Add(2, state);
		data.Add(1, transfer.LocalPath);
		data.Add(3, transfer.RemotePath);
		data.Add(4, transfer.CurrentItem);
		data.Add(5, transfer.CurrentFileLength);
		data.Add(6, transfer.CurrentFileTransferred);
		data.Add(7, transfer.FilesTotal);
		data.Add(8, transfer.FilesProcessed);
		data.Add(9, transfer.FilesTransferred);
		data.Add(10, transfer.BytesTotal);
		data.Add(11, transfer.Action);
		data.Add(12, exitCode);
		data.Add(13, transfer.IsResumable);
		// Percent counts BytesProcessed plus the bytes of this call against BytesTotal. Example: BytesProcessed 4096,
		// bytesTransferred 1024 and BytesTotal 10240 give 50.0.
		data.Add(24, CalculatePercent(transfer.BytesProcessed + bytesTransferred, transfer.BytesTotal));
		data.Add(14, transfer.UserState);
		return data;
	}
	/// <summary>
	/// Takes a DeleteProgressState and omits the local path, current item and byte counts, keeping
	/// the same keys as CreateProgressArgs for the fields it does include.
	/// </summary>
	public static Dictionary<int, object> CreateCompletedArgs(Rebex.IO.DeleteProgressState state, TransferState transfer) {
		Dictionary<int, object> data = new Dictionary<int, object>();
		data.Add(2, state);
		data.Add(3, transfer.RemotePath);
		data.Add(7, transfer.FilesTotal);
		data.Add(8, transfer.FilesProcessed);
		data.Add(9, transfer.FilesTransferred);
		data.Add(14, transfer.UserState);
		return data;
	}
}
