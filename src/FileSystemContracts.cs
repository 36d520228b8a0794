/*
 * Declares the file-system and node-tree contracts: IFileSystem opens, lists, copies, moves and
 * deletes items by path, handing back IFileStream for content and IFileWriter for listings.
 * INodeTree and INode model items as a tree addressed by INode or NodePath, where changes return a
 * node. IStreamBuffer and IHandler cover reading binary data.
 */
using System;
using System.Collections.Generic;
using Rebex;

internal interface ILoggable
{
    ILogWriter LogWriter { get; }
}

internal interface IFileSystem
{
    /// <summary>
    /// The listing comes back as an IFileWriter; each ReadNext call on it yields one ItemInfo.
    /// </summary>
    IFileWriter EnumerateItems(string path, string mask);

    /// <summary>
    /// mode takes an Operation, whose values match System.IO.FileMode, and access takes the
    /// OpenFlags2 bits Read (1) and Write (2), which together make ReadWrite (3).
    /// </summary>
    IFileStream OpenFile(string path, Operation mode, OpenFlags2 access);

    void CreateDirectory(string path);

    void DeleteDirectory(string path);

    void DeleteFile(string path);

    ItemInfo GetItemInfo(string path);

    void SetItemInfo(string path, ItemInfo info);

    void CopyItem(string sourcePath, string targetPath);

    void MoveItem(string sourcePath, string targetPath);

    PathSyntax GetPathSyntax();
}

internal interface IFileOptions
{
    void Dispose3(bool disposing);

    void SetItemInfo(ItemInfo info);
}

internal interface IFileStream : IFileOptions
{
    int Read(byte[] buffer, int offset, int count);

    void Write(byte[] buffer, int offset, int count);

    /// <summary>
    /// Takes the origin before the offset, the reverse of System.IO.Stream.Seek, so code written
    /// against Stream has to swap the two arguments.
    /// </summary>
    long Seek(Origin origin, long offset);

    void Flush();
}

internal interface IFileWriter : IFileOptions
{
    ItemInfo ReadNext();
}

internal interface IConfigSource
{
    IPropertyBag Configuration { get; }
}

/// <summary>
/// Only reads are exposed: an indexer, key and value collections, a key test and an enumerator of
/// pairs, with no member to add or remove entries.
/// </summary>
internal interface IPropertyBag
{
    object this[string key] { get; }

    ICollection<string> Keys { get; }

    ICollection<object> Values { get; }

    bool ContainsKey(string key);

    IEnumerator<KeyValuePair<string, object>> GetEnumerator();
}

internal interface IValueStore
{
    T GetValue<T>(object owner, string name);

    void SetValue<T>(object owner, string name, T value);
}

internal interface IValueStoreEx : IValueStore
{
    /// <summary>
    /// This overload takes and returns an INode, while the inherited SetValue takes any owner
    /// object and returns nothing.
    /// </summary>
    INode SetValue<T>(INode node, string name, T value);
}

internal interface IConnectionContext
{
    IFileSystem Api { get; }
}

internal interface IFileLookup
{
    INodeCollection FindCollection(string name, INodeRoot parent, StreamState type);

    INodeFile FindFile(string name, INodeRoot parent, StreamState type);

    INodeRoot FindDirectory(string name, INodeRoot parent, StreamState type);
}

internal interface ITreeQuery
{
    IEnumerable<INode> GetNodes(IEnumerable<NodePath> paths);

    IEnumerable<T> GetNodes<T>(IEnumerable<NodePath> paths) where T : class, INode;

    INode GetNode(NodePath path);

    T GetNode<T>(NodePath path) where T : class, INode;

    bool Exists(NodePath path);

    bool Exists(INode node);

    INodeRoot GetRoot();
}

/// <summary>
/// The tree operations take a node either as an INode or as a NodePath; Copy accepts all four
/// pairings of source and target and Move three of them, while GetPath works only from an INode.
/// </summary>
internal interface INodeTree : IValueStore, IFileLookup, IDisposable, ITreeQuery
{
    string Name { get; }

    FlagState Kind { get; }

    object Tag { get; set; }

    INode Add(INode parent, INode child);

    INode Add(NodePath parent, INode child);

    INode Rename(INode node, string newName);

    INode Rename(NodePath path, string newName);

    INode Move(INode node, INode target);

    INode Move(INode node, NodePath target);

    INode Move(NodePath path, INode target);

    INode Copy(INode node, INode target);

    INode Copy(NodePath path, NodePath target);

    INode Copy(NodePath path, INode target);

    INode Copy(INode node, NodePath target);

    INode Delete(INode node);

    INode Delete(NodePath path);

    StreamWrapper2 OpenContent(NodePath path, NodeKind kind);

    StreamWrapper2 OpenContent(INode node, NodeKind kind);

    INode SetContent(NodePath path, StreamWrapper2 content);

    INode SetContent(INode node, StreamWrapper2 content);

    INode SetAttributes(INode node, FileAttributeSet attributes);

    INode SetAttributes(NodePath path, FileAttributeSet attributes);

    long GetLength(INode node);

    long GetLength(NodePath path);

    FileAttributeSet GetAttributes(INode node);

    FileAttributeSet GetAttributes(NodePath path);

    FileTimes GetTimes(INode node);

    FileTimes GetTimes(NodePath path);

    INode SetTimes(INode node, FileTimes times);

    INode SetTimes(NodePath path, FileTimes times);

    /// <summary>
    /// The flags default to MatchFlags.All, which is -1 and so sets every bit, including Files (2),
    /// Directories (4) and Hidden (8).
    /// </summary>
    IEnumerable<T> GetChildren<T>(INode node, MatchFlags flags = MatchFlags.All) where T : class, INode;

    IEnumerable<T> GetChildren<T>(NodePath path, MatchFlags flags = MatchFlags.All) where T : class, INode;

    NodePath GetPath(INode node);
}

/// <summary>
/// Change methods such as Rename, Delete and SetTimes return an INode rather than void, so the
/// caller gets a node back after each change.
/// </summary>
internal interface INode : IEnumerable<INode>
{
    INodeTree Tree { get; }

    string Name { get; }

    string Value { get; }

    string Path { get; }

    NodePath Parent { get; }

    MatchFlags Flags { get; }

    INode Next { get; }

    bool IsEmpty { get; }

    bool IsRoot { get; }

    bool IsLeaf { get; }

    bool HasChildren { get; }

    long Size { get; }

    FileAttributeSet Attributes { get; }

    FileTimes Timestamp { get; }

    bool IsHidden { get; }

    object Data { get; set; }

    StreamState Type { get; }

    IEnumerable<INode> GetChildren();

    IEnumerable<INode> GetChildren(MatchFlags flags);

    StreamWrapper2 OpenContent(NodeKind kind);

    INode Delete();

    INode Refresh();

    INode Rename(string newName);

    INode CopyTo(INode target);

    INode MoveTo(INode target);

    INode SetContent(StreamWrapper2 content);

    INode SetAttributes(FileAttributeSet attributes);

    INode SetTimes(FileTimes times);

    bool Exists();

    INode AddTo(INodeRoot parent);

    bool Matches(Func<INode, bool> predicate);
}

/// <summary>
/// Adds typed views of the children, with GetDirectories yielding INodeRoot and GetFiles yielding
/// INodeFile, plus Add and GetTree.
/// </summary>
internal interface INodeRoot : INode, IEnumerable<INode>, System.Collections.IEnumerable
{
    IEnumerable<INodeRoot> GetDirectories();

    IEnumerable<INodeFile> GetFiles();

    INode Add(INode child);

    INodeTree GetTree();
}

internal interface INodeCollection : INode, IEnumerable<INode>, System.Collections.IEnumerable
{
    /// <summary>
    /// The first node is a property, while the last needs a call to GetLast.
    /// </summary>
    INode First { get; }

    INode GetLast();

    StreamWrapper2 OpenRead();

    StreamWrapper2 OpenWrite();
}

/// <summary>
/// Every multi-byte integer reader here is named big-endian, in signed and unsigned forms for 16,
/// 32 and 64 bits.
/// </summary>
internal interface IStreamBuffer : IDisposable
{
    int Length { get; }

    int Position2 { get; set; }

    void Advance(int count);

    byte ReadByte();

    void ReadBytes(byte[] buffer, int offset, int count);

    byte[] ReadBytes(int count);

    byte[] ReadToEnd();

    bool ReadBool();

    long ReadInt64BigEndian();

    ulong ReadUInt64BigEndian();

    int ReadInt32BigEndian();

    uint ReadUInt32BigEndian();

    short ReadInt16BigEndian();

    ushort ReadUInt16BigEndian();

    byte[] ReadBlock();

    string ReadCString();

    string ReadBlockString();

    string[] ReadStringArray();

    byte[] ReadEncodedBytes();

    string ReadBlockStringRaw();

    Segment<byte> GetBufferView();
}

internal interface IHandler
{
    /// <summary>
    /// Handle receives a whole BinaryBuffer and returns nothing, so any result has to come through
    /// the buffer or the handler's own state.
    /// </summary>
    void Handle(BinaryBuffer buffer);
}
