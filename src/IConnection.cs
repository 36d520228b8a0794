using System;

/// <summary>
/// A byte connection: ReadSegmentAsync2 receives, ReadSegmentAsync sends, CloseAsync2 shuts down
/// the sending side and CloseAsync closes the whole connection.
/// </summary>
internal interface IConnection : IAsyncReader, IAsyncSource, IFlushable, IDisposable, IClosable
{
}
