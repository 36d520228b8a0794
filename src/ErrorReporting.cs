/// <summary>
/// Modes numbered 1 to 4; RaiseEvent (2) is hidden from editors and designers.
/// </summary>
public enum ErrorReporting
{
	LogOnly = 1,
	[global::System.ComponentModel.Browsable(false)]
	[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
	RaiseEvent,
	ThrowException,
	InvokeCallback
}
