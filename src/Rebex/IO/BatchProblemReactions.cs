/*
 * Reaction bits for batch problems, with named combinations.
 */
using System;

namespace Rebex.IO
{
	[Flags]
	internal enum BatchProblemReactions
	{
		Skip = 1,
		Append = 2,
		Overwrite = 4,
		OverwriteIfOlder = 8,
		OverwriteIfDifferentSize = 0x10,
		Rename = 0x20,
		Retry = 0x40,
		FollowLink = 0x80,
		Cancel = 0x100,
		Resume = 0x200,
		OverwriteIfDifferentChecksum = 0x400,
		Fail = 0x8000,
		/// <summary>
		/// SkipRename 0x21 is Skip 0x1 | Rename 0x20, and the next three are built the same way,
		/// e.g. 0xC1 is Skip | Retry | FollowLink.
		/// </summary>
		SkipRename = 0x21,
		SkipRetry = 0x41,
		SkipRetryRename = 0x61,
		SkipRetryFollowLink = 0xC1,
		/// <summary>
		/// 0x41C is Overwrite | OverwriteIfOlder | OverwriteIfDifferentSize |
		/// OverwriteIfDifferentChecksum.
		/// </summary>
		AllOverwrites = 0x41C
	}
}
