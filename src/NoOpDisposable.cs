/*
 * A value-type IDisposable whose Dispose does nothing.
 */
using System;

struct NoOpDisposable : IDisposable
{
	public void Dispose()
	{
	}
}
