/*
 * Exception for file-system errors. It offers the standard constructors, including the
 * serialization constructor, so instances can be rebuilt from serialized data.
 */
using System;

namespace Rebex.IO.FileSystem
{
  [Serializable]
  internal class FileSystemException : Exception
  {
    public FileSystemException()
    {
    }

    public FileSystemException(string message)
      : base(message)
    {
    }

    public FileSystemException(string message, Exception inner)
      : base(message, inner)
    {
    }

    protected FileSystemException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
      : base(info, context)
    {
    }
  }
}
