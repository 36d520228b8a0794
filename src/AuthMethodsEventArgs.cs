using System;


/// <summary>
/// Provides data for the negotiation of authentication methods.
/// </summary>
public class AuthMethodsEventArgs : SessionEventArgs
{
    FileAttributesFlags requiredMethods;
    FileAttributesFlags partialMethods;

    /// <summary>
    /// Gets the requested methods.
    /// </summary>
    public FileAttributesFlags RequiredMethods
    {
        get
        {
            return this.requiredMethods;
        }
    }

    /// <summary>
    /// Gets a bitmask of allowed operations.
    /// </summary>
    public FileAttributesFlags PartialMethods
    {
        get
        {
            return this.partialMethods;
        }
    }

    /// <summary>
    /// Causes all services to be denied.
    /// </summary>
    public void ClearPartialMethods()
    {
        this.partialMethods = (FileAttributesFlags)0;
    }

    /// <summary>
    /// Filters requested <see cref="RequiredMethods" />.
    /// </summary>
    /// <param name="filter">Filter to apply.</param>
    public void RestrictMethods(FileAttributesFlags filter)
    {
        // The result is always a subset of RequiredMethods; a filter bit not in the request is
        // dropped. Example: required 0b0110 with filter 0b0011 gives 0b0010.
        this.partialMethods = this.requiredMethods & filter;
    }

    /// <summary>
    /// Filters requested <see cref="RequiredMethods" />.
    /// </summary>
    /// <param name="filters">Filters to apply (OR).</param>
    public void CombineMethods(params FileAttributesFlags[] filters)
    {
        if (filters == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(116552));
        }

        // An empty array leaves this at zero, which denies everything, the same as
        // ClearPartialMethods.
        FileAttributesFlags b = 0;
        foreach (FileAttributesFlags filter in filters)
        {
            b |= filter;
        }

        // Each call replaces the previous result rather than adding to it.
        RestrictMethods(b);
    }


    internal AuthMethodsEventArgs(string name, ThreadSession session, EntryCollection server, FileAttributesFlags services) : base(name, session, server)
    {
        this.requiredMethods = services;
        // Nothing is granted by default; a handler must call RestrictMethods or CombineMethods to
        // allow any method.
        ClearPartialMethods();
    }
}
