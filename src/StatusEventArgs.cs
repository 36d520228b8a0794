/*
 * Event data carrying a status text and code, the session, and the account as UserHomeAccount.
 * Handlers can change only Handled; every other value is set once by the internal constructor.
 */
using System;

public class StatusEventArgs : EventArgs
{
    public string StatusText
    {
        get
        {
            return this.statusText;
        }

        private set
        {
            statusText = value;
        }
    }
    public int StatusCode
    {
        get
        {
            return this.statusCode;
        }

        private set
        {
            statusCode = value;
        }
    }
    public ThreadSession Request
    {
        get
        {
            return this.request;
        }

        private set
        {
            request = value;
        }
    }
    public UserHomeAccount Response
    {
        get
        {
            return this.response;
        }

        private set
        {
            response = value;
        }
    }
    public bool Handled
    {
        get
        {
            return this.handled;
        }
        set
        {
            handled = value;
        }
    }
    private string statusText;
    private int statusCode;
    private ThreadSession request;
    private UserHomeAccount response;
    private bool handled;

    internal StatusEventArgs(UserAccount account, ThreadSession request, string statusText, int statusCode)
    {
        // The as-cast leaves Response null when the account is not a UserHomeAccount.
        Response = account as UserHomeAccount;
        Request = request;
        StatusText = statusText;
        StatusCode = statusCode;
        // Handled starts true, so a handler that does nothing leaves it set; clearing it takes an
        // explicit assignment.
        Handled = true;
    }
}
