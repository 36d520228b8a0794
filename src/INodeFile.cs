using System.Collections.Generic;

/// <summary>
/// A file node, as found by IFileLookup.FindFile and listed by INodeRoot.GetFiles.
/// </summary>
internal interface INodeFile : INode, IEnumerable<INode>, System.Collections.IEnumerable
{
}
