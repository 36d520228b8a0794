using System;

/// <summary>
/// Represents the kind of a node.
/// </summary>
internal class NodeKind : IEquatable<NodeKind>
{
    public NodeKind(ItemKind type)
    {
        Type = type;
    }

    public ItemKind Type { get; private set; }

    public bool Equals(NodeKind other)
    {
        if (object.ReferenceEquals(null, other))
            return false;

        if (object.ReferenceEquals(this, other))
            return true;

        return Type == other.Type;
    }

    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
            return false;

        if (object.ReferenceEquals(this, obj))
            return true;

        if (obj.GetType() != this.GetType())
            return false;

        return Equals((NodeKind)obj);
    }

    /// <summary>
    /// The hash is the enum value, which matches equality on Type.
    /// </summary>
    public override int GetHashCode()
    {
        return (int)Type;
    }

    public static bool operator ==(NodeKind left, NodeKind right)
    {
        return object.Equals(left, right);
    }

    public static bool operator !=(NodeKind left, NodeKind right)
    {
        return !object.Equals(left, right);
    }

    public override string ToString()
    {
        return StringUtilities.Format(StringLookup.GetString(37860), new object[] { Type });
    }

    /// <summary>
    /// Shared instances for the three kinds; equality is by value, so a new NodeKind with the same
    /// ItemKind equals these.
    /// </summary>
    public static readonly NodeKind File = new NodeKind(ItemKind.File);
    public static readonly NodeKind Directory = new NodeKind(ItemKind.Directory);
    public static readonly NodeKind Link = new NodeKind(ItemKind.Link);
}
