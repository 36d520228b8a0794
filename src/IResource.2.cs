/// <summary>
/// An async state machine: MoveNext runs it to its next await, SetStateMachine hands it its boxed
/// copy.
/// </summary>
internal interface IResource
{
	void MoveNext();

	void SetStateMachine(IResource stateMachine);
}
