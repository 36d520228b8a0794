/// <summary>
/// File action kinds numbered from 1. CopyFile (6) and Rename (7) are obsolete and hidden but keep
/// their slots, so GetInfo stays 8 and SetInfo 9; removing them would renumber both. Obsolete with
/// false raises only a warning.
/// </summary>
public enum FileActionKind
{
	ListDirectory = 1,
	OpenFile,
	DeleteFile,
	CreateDirectory,
	DeleteDirectory,
	[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
	[global::System.ComponentModel.Browsable(false)]
	[global::System.Obsolete("CopyFile action is no longer used. It is now reported as two respective OpenFile actions.", false)]
	CopyFile,
	[global::System.ComponentModel.Browsable(false)]
	[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
	[global::System.Obsolete("Rename action is no longer used. File rename/move action is reported as OpenFile/DeleteFile actions, Directory rename/move is reported as CreateDirectory/DeleteDirectory actions.", false)]
	Rename,
	GetInfo,
	SetInfo
}
