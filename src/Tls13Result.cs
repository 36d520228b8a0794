using System;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Represents a result of TLS state machine operations that holds either a value or an error.<br />
/// </summary>
/// <typeparam name="T0">Object instance that reprents the result.</typeparam>
[DebuggerStepThrough]
internal struct Tls13Result<T0> : IEquatable<Tls13Result<T0>>
{
    /// <summary>
    /// Internal text constants; ToString uses looked-up strings, not these.
    /// </summary>
    private const string NoneResults = "Error - {0}";
    private const string SomeResults  = "Value - {0}";
    private const string UninitializedInstanceMessage = "Detected use of the uninitialized instance of the Tls13result.";
    private const string NoValueMessage = "Tls13Result does not have value.";
    private const string NoErrorMessage = "Tls13Result does not have error.";

    /// <summary>
    /// The default struct value has isError false and error null, so an uninitialized instance
    /// reports HasValue and returns default(T0).
    /// </summary>
    [FieldOnly]
    private T0 result;

    [FieldOnly]
    private Tls13Error error;

    [FieldOnly]
    private bool isError;

    /// <summary>
    /// Initializes a new instance of <see cref="Tls13Result{T0}"/> that represents an error.
    /// </summary>
    /// <param name="error">A non-null <see cref="Tls13Error"/>.</param>
    public Tls13Result(Tls13Error error) : this()
    {
        // A null error would make IsError true with no error to return, so it is rejected here.
        if (error == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57140));
        }

        this.error = error;

        this.isError = true;
    }

    /// <summary>
    /// Initializes a new instance of <see cref="Tls13Result{T0}"/>.
    /// </summary>
    /// <param name="result">An object instance that represents the result of an operation.</param>
    public Tls13Result(T0 result) : this()
    {
        // A null T0 is accepted and counts as a success.
        this.result = result;

        this.isError = false;
    }

    /// <summary>
    /// Gets a value indicating whether the instance of <see cref="Tls13Result{T0}"/> represents a success.
    /// </summary>
    public bool HasValue
    {
        get { return !this.isError; }
    }

    /// <summary>
    /// Gets a value indicating whether the instance of <see cref="Tls13Result{T0}"/> represents a failure.
    /// </summary>
    public bool IsError
    {
        get { return this.isError; }
    }

    /// <summary>
    /// Gets the result of an operation as an instance of type T0.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if <see cref="HasValue"/> is false.</exception>
    public T0 Value
    {
        get
        {
            if (this.IsError)
            {
                throw new InvalidOperationException(StringLookup.GetString(57134));
            }

            return this.result;
        }
    }

    /// <summary>
    /// Gets the <see cref="Tls13Error"/> of an operation.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if <see cref="IsError"/> is false.</exception>
    public Tls13Error Error
    {
        get
        {
            // Reading Error on a success throws; reading Value on an error throws as well.
            if (this.HasValue)
            {
                throw new InvalidOperationException(StringLookup.GetString(57293));
            }

            return this.error;
        }
    }

    /// <summary>
    /// Allows to despatch in the direction of success or failure based on the result of a Result instance.
    /// </summary>
    /// <typeparam name="T0_0">The type of result to be returned.</typeparam>
    /// <param name="faultFunction">Specifies a function that would be called if current instance's <see cref="IsError"/> is true.</param>
    /// <param name="successFunction">Specifies a function that would be called if current instance's <see cref="HasValue"/> is true.</param>
    /// <returns>An instance of T0_0 result that is returned by <paramref name="faultFunction"/> or<paramref name="successFunction"/>.</returns>
    public T0_0 Match<T0_0>(Func<Tls13Error, T0_0> faultFunction, Func<T0, T0_0> successFunction)
    {
        // Both delegates are checked before either is called, even though only one of them runs.
        if (faultFunction == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57324));
        }

        if (successFunction == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57314));
        }

        if (this.IsError)
        {
            return faultFunction(this.Error);
        }

        return successFunction(this.Value);
    }

    /// <summary>
    /// Represents a call with side effects only.
    /// </summary>
    /// <param name="faultAction">Represents a handler for construct&apos;s error.</param>
    /// <param name="successAction">Represents a handler for construct&apos;s success.</param>
    public void Switch(Action<Tls13Error> faultAction, Action<T0> successAction)
    {
        if (faultAction == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57240));
        }

        if (successAction == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57228));
        }

        if (this.IsError)
        {
            faultAction(this.Error);
        }
        else
        {
            successAction(this.Value);
        }
    }

    /// <summary>
    /// Performs <see cref="Tls13Error"/> to <see cref="Tls13Result{T0}"/> conversion.
    /// </summary>
    /// <param name="error">An non-null <see cref="Tls13Error"/>.</param>
    /// <returns>A <see cref="Tls13Result{T0}"/> initialize with its <see cref="Tls13Result{T0}.Error"/>.</returns>
    public static implicit operator Tls13Result<T0>(Tls13Error error)
    {
        return new Tls13Result<T0>(error);
    }

    /// <summary>
    /// Performs T0 to <see cref="Tls13Result{T0}"/> conversion.
    /// </summary>
    /// <param name="result">An object of type T0.</param>
    /// <returns>A <see cref="Tls13Result{T0}"/> initialize with its <see cref="Tls13Result{T0}.Value"/>.</returns>
    public static implicit operator Tls13Result<T0>(T0 result)
    {
        return new Tls13Result<T0>(result);
    }

    /// <summary>
    /// Performs <see cref="Either{Tls13Error,T0}"/> to <see cref="Tls13Result{T0}"/> conversion.
    /// </summary>
    /// <param name="either">An <see cref="Either{Tls13Error,T0}"/> instance from the result of a function call.</param>
    /// <returns>A <see cref="Tls13Result{T0}"/> initialized from <paramref name="either"/>.</returns>
    public static implicit operator Tls13Result<T0>(Either<Tls13Error, T0> either)
    {
        if (either == null)
        {
            throw new ArgumentNullException(StringLookup.GetString(57216));
        }

        // The success branch goes through the implicit T0 conversion.
        return either.Match<Tls13Result<T0>>(error => new Tls13Result<T0>(error), value => value);
    }

    /// <summary>
    /// Performs <see cref="Tls13Result{T0}"/> to <see cref="Either{Tls13Error,T0}"/> conversion.
    /// </summary>
    /// <param name="tls13Result"></param>
    /// <returns></returns>
    public static implicit operator Either<Tls13Error, T0>(Tls13Result<T0> tls13Result)
    {
        // Goes back through Match, so the delegate checks above apply to this conversion.
        return tls13Result.Match(error => new Either<Tls13Error, T0>(error), value => (Either<Tls13Error, T0>)value);
    }

    /// <summary>
    /// Determines whether the specified object is equal to the current object.
    /// </summary>
    /// <param name="obj">The object to compare with the current object.</param>
    /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (obj.GetType() != this.GetType()) return false;
        return this.Equals((Tls13Result<T0>)obj);
    }

    /// <summary>
    /// Determines whether the specified Tls13Result{T0} is equal to the current object.
    /// </summary>
    /// <param name="other">The Tls13Result{T0} to compare with the current object.</param>
    /// <returns>true if the specified Tls13Result{T0} is equal to the current object; otherwise, false.</returns>
    public bool Equals(Tls13Result<T0> other)
    {
        // Results in different states are never equal; otherwise the field for the shared state is compared.
        return this.isError == other.isError && (this.isError ? Equals(this.error, other.error) : EqualityComparer<T0>.Default.Equals(this.result, other.result));
    }

    /// <summary>
    /// Computes and returns a hash code of the current object.
    /// </summary>
    /// <returns>A hash code of the current object.</returns>
    public override int GetHashCode()
    {
        unchecked
        {
            // Both fields go into the hash whatever the state; for an error, result holds
            // default(T0).
            return (EqualityComparer<T0>.Default.GetHashCode(this.result) * 397) ^ (this.error != null ? this.error.GetHashCode() : 0);
        }
    }

    /// <summary>
    /// A comparison operator for the right and left objects.
    /// </summary>
    /// <param name="left">Left object in the comparison.</param>
    /// <param name="right">Right object in the comparison.</param>
    /// <returns>A boolean value indicating whether the left object is equal to the right object.</returns>
    public static bool operator ==(Tls13Result<T0> left, Tls13Result<T0> right)
    {
        // Uses object.Equals, so both structs are boxed for every comparison.
        return Equals(left, right);
    }

    /// <summary>
    /// A comparison operator for the right and left objects.
    /// </summary>
    /// <param name="left">Left object in the comparison.</param>
    /// <param name="right">Right object in the comparison.</param>
    /// <returns>A boolean value indicating whether the left object is not equal to the right object.</returns>
    public static bool operator !=(Tls13Result<T0> left, Tls13Result<T0> right)
    {
        return !Equals(left, right);
    }

    /// <summary>
    /// Returns string representation of the current object.
    /// </summary>
    public override string ToString()
    {
        return this.Match(a => StringUtilities.Format(StringLookup.GetString(57273), new object[] { a }), a => StringUtilities.Format(StringLookup.GetString(57261), new object[] { a }));
    }
}
