/*
 * Base node that resolves services from itself or, failing that, from the first child in
 * GetChildren order that returns one. Disposing the node disposes each child's IDisposable
 * service.
 */
using System;
using System.Collections.Generic;

public abstract class ResourceNodeBase : IFactory, IDisposable
{
  private bool disposed;

  public abstract ResourceNodeBase Derive(VirtualPath path);

  protected ResourceNodeBase()
  {
    this.disposed = false;
  }

  /// <summary>
  /// disposed is set only after Dispose(true) completes, so later calls return immediately.
  /// </summary>
  public void Dispose()
  {
    if (this.disposed)
      return;
    this.Dispose(true);
    GC.SuppressFinalize(this);
    this.disposed = true;
  }

  /// <summary>
  /// Returns this node when it is a T; otherwise the first non-null result from the children, or
  /// null.
  /// </summary>
  T IFactory.GetService<T>()
  {
    T result = this as T;
    if (result == null)
      result = this.FindInChildren<T>();
    return result;
  }

  internal virtual IEnumerable<IFactory> GetChildren()
  {
    return new IFactory[0];
  }

  protected virtual void Dispose(bool disposing)
  {
    if (!disposing)
      return;
    this.DisposeChildren();
  }

  private T FindInChildren<T>() where T : class
  {
    foreach (IFactory child in this.GetChildren())
    {
      T obj = child.GetService<T>();
      if (obj != null)
        return obj;
    }
    return default (T);
  }

  private void DisposeChildren()
  {
    foreach (IFactory child in this.GetChildren())
    {
      IDisposable disposable = child.GetService<IDisposable>();
      if (disposable != null)
        disposable.Dispose();
    }
  }
}
