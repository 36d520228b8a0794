/*
 * Records optional metadata about an item. Each constructor argument that has a value (or a
 * non-null name) is stored, and its bit is set in Fields. Properties whose bit is unset keep their
 * type defaults (null, zero, DateTime.MinValue), so callers must check Fields before trusting a
 * property.
 */
using System;

/// <summary>
/// Represents information about an item, together with flags telling which values were specified.
/// </summary>
internal class ItemInfo
{
    public ItemInfo(
        Rebex.IO.ItemType? type, 
        Permission? flags, 
        string name, 
        long? size,
        DateTime? created, 
        DateTime? modified, 
        DateTime? accessed)
    {
        if (type.HasValue)
        {
            // A plain assignment is fine here because Fields is still zero at this point. Later
            // bits are OR-ed on.
            Fields = Flags2.ItemType;
            ItemType = type.Value;
        }

        if (flags.HasValue)
        {
            Fields |= Flags2.Flags;
            Flags = flags.Value;
        }

        if (name != null)
        {
            Fields |= Flags2.Name;
            Name = name;
        }

        if (size.HasValue)
        {
            Fields |= Flags2.Size;
            Size = size.Value;
        }

        if (created.HasValue)
        {
            Fields |= Flags2.CreationTime;
            Created = created.Value;
        }
        
        if (modified.HasValue)
        {
            Fields |= Flags2.ModificationTime;
            Modified = modified.Value;
        }

        if (accessed.HasValue)
        {
            Fields |= Flags2.AccessTime;
            Accessed = accessed.Value;
        }
    }

    public Flags2 Fields { get; private set; }

    public Rebex.IO.ItemType ItemType { get; private set; }

    public Permission Flags { get; private set; }

    /// <summary>
    /// Name can be reassigned after construction, but doing so never changes Fields. Setting a name
    /// on an instance built without one leaves the Name bit clear.
    /// </summary>
    public string Name { get; set; }

    public long Size { get; private set; }

    public DateTime Created { get; private set; }

    public DateTime Modified { get; private set; }

    public DateTime Accessed { get; private set; }
}
