using System.Threading.Tasks;

/// <summary>
/// An item of the channel's result pipeline. It calls the HandleAsync overload of the stream that
/// fits its own kind (double dispatch).
/// </summary>
internal interface IVisitable
{
	Task AcceptVisitor(IAsyncStream visitor);
}
