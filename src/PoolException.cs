/*
 * Exception type for pool errors that exposes the three standard Exception constructors.
 */
using System;

internal class PoolException : Exception {
    public PoolException() {
    }

    public PoolException(string message) : base(message) {
    }

    public PoolException(string message, Exception innerException) : base(message, innerException) {
    }
}
