using System;
using Rebex.Net;

/// <summary>
/// Provides data for user authentication events.
/// </summary>
public class PublicKeyEventArgs : SessionEventArgs
{
    string username;
    SshPublicKey publicKey;
    UserAccount transport;
    object state;
    bool isPartial;
    bool isCompleted;

    /// <summary>
    /// Gets the username of the user the client is trying to log in as.
    /// </summary>
    public string Username
    {
        get { return this.username; }
        private set { this.username = value; }
    }

    /// <summary>
    /// Gets the public key for the authentication.
    /// </summary>
    public SshPublicKey PublicKey
    {
        get { return this.publicKey; }
        private set { this.publicKey = value; }
    }

    /// <summary>
    /// Gets the account assigned to the connection.
    /// </summary>
    internal UserAccount Transport
    {
        get { return this.transport; }
        private set { this.transport = value; }
    }

    /// <summary>
    /// Gets a user-specific object that is bound to the connection.
    /// </summary>
    internal object State
    {
        get { return this.state; }
        private set { this.state = value; }
    }

    /// <summary>
    /// Gets the value if the query was partial or full.
    /// </summary>
    public bool IsPartial
    {
        get { return this.isPartial; }
        private set { this.isPartial = value; }
    }

    internal bool IsCompleted
    {
        get { return this.isCompleted; }
        private set { this.isCompleted = value; }
    }

    /// <summary>
    /// Sets the account assigned to the connection.
    /// </summary>
    /// <param name="role"></param>
    public void SetTransport(UserAccount role)
    {
        // Assigning an account always undoes an earlier Complete, so the last call made by the
        // handler wins.
        this.transport = role;
        this.state = null;
        this.isCompleted = false;
    }

    /// <summary>
    /// Sets the account assigned to the connection and a bound object.
    /// </summary>
    /// <param name="role"></param>
    /// <param name="o"></param>
    public void SetTransportWithState(UserAccount role, object o)
    {
        // SetTransport clears the state, so the bound object must be set afterwards.
        SetTransport(role);
        this.state = o;
    }

    /// <summary>
    /// Clears the account and marks the authentication as completed.
    /// </summary>
    public void Complete()
    {
        // Completion is refused for a partial query; such a query can only assign or clear an
        // account.
        if (this.isPartial)
        {
            throw new InvalidOperationException(StringLookup.GetString(116544));
        }

        this.transport = null;
        this.state = null;
        this.isCompleted = true;
    }

    /// <summary>
    /// Clears the account, marks the authentication as completed and binds an object.
    /// </summary>
    /// <param name="o"></param>
    public void CompleteWithResult(object o)
    {
        // Complete resets the state to null, so the result must be assigned after it.
        Complete();
        this.state = o;
    }

    /// <summary>
    /// Sets the session object to null.
    /// </summary>
    public void ClearTransport()
    {
        // Leaves the arguments in the same state as a new instance: no account, no object, not
        // completed.
        this.transport = null;
        this.state = null;
        this.isCompleted = false;
    }


    /// <summary>
    /// Transport, state and completion start empty, so a handler that calls nothing assigns no
    /// account.
    /// </summary>
    internal PublicKeyEventArgs(string name, ThreadSession session, EntryCollection server, string username, SshPublicKey publicKey, bool partial) : base(name, session, server)
    {
        this.username = username;
        this.publicKey = publicKey;
        this.isPartial = partial;
    }
}
