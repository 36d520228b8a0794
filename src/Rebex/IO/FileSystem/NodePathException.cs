/*
 * The FileSystemException subtype that VirtualPath throws when it rejects a path string. It offers
 * the standard exception constructors, including the protected one that serialization needs.
 */
using System;
using System.Runtime.Serialization;

namespace Rebex.IO.FileSystem
{
    [Serializable]
    internal class NodePathException : FileSystemException
    {
        public NodePathException()
        {
        }

        public NodePathException(string message)
            : base(message)
        {
        }

        public NodePathException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected NodePathException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
