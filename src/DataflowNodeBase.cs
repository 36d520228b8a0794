/// <summary>
/// Base for dataflow nodes holding shared constants: integer state codes from unstarted (0) through
/// completed (7), message and id format strings, and a process-wide counter that hands out node
/// ids.
/// </summary>
internal abstract class DataflowNodeBase
{
	public const string DataflowErrorFormat = "Critical dataflow error - {0}. Next node {1} is completed.";
	
	public const int StateUnstarted = 0;
	
	public const int StateStarting = 1;
	
	public const int StateStarted = 2;
	
	public const int StateStopping = 3;
	
	public const int StateStopped = 4;
	
	public const int StateFaulted = 5;
	
	public const int StateCompleting = 6;
	
	public const int StateCompleted = 7;
	
	public const string StartFailedMessage = "Could not start node. ";
	
	public const string StopFailedMessage = "Could not stop node. Ensure that node was started. ";
	
	public const string AddItemFailedMessage = "Could not add item. Node does not running.";
	
	public const string NodeIdFormat = "Node: - Id: #{0}";
	
	private static int lastId;
	
	/// <summary>
	/// Interlocked.Increment keeps ids unique across threads; the counter starts at 0, so the first
	/// id is 1.
	/// </summary>
	protected static int NextId()
	{
		return System.Threading.Interlocked.Increment(ref DataflowNodeBase.lastId);
	}
	
	protected DataflowNodeBase()
	{
	}
}
