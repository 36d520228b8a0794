using Rebex.Net;

internal class RequestSuccessMessage : SerializableBase
{
	private object[] responseData;

	public object[] ResponseData
	{
		get
		{
			return this.responseData;
		}
	}

	public override void Save(EncodedMemoryStream writer)
	{
		SerializableBase.WriteByte2(writer, 81);
		// Response data stays null unless set elsewhere; what that writes depends on WriteObjects.
		SerializableBase.WriteObjects(writer, this.responseData);
	}

	public RequestSuccessMessage()
	{
	}
}
