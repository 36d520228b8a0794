/// <summary>
/// Marks the stream and connection contracts; callers never invoke a member through it.
/// </summary>
internal interface IFlushable
{
}
