/// <summary>
/// Transfer stages from NotStarted (0) to Failed (5).
/// </summary>
public enum TransferStage
{
	NotStarted,
	Starting,
	Transferring,
	Finishing,
	Completed,
	Failed
}
