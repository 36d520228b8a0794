using System.Diagnostics;

	/// <summary>
	/// Switches completed-task handling into and out of safe mode.
	/// </summary>
	[DebuggerStepThrough]
	internal class SyncGate
	{
		private static readonly object syncRoot = new object();

		public static void EnterSafeMode()
		{
			// The lock keeps the flag change and its notification together, so an enter and an
			// exit cannot interleave.
			lock (syncRoot)
			{
				CompletedTasks.IsSafeMode = true;
				CompletedTasks.OnSafeModeEntered();
			}
		}

		public static void ExitSafeMode()
		{
			lock (syncRoot)
			{
				CompletedTasks.IsSafeMode = false;
				CompletedTasks.OnSafeModeExited();
			}
		}

		public SyncGate()
		{
		}
	}
