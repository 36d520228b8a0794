/*
 * Holds a reference that threads replace by compare-and-exchange. Exchange retries until its swap
 * lands and returns the replaced value. Set and TryUpdate try once and return whether the value
 * they first read was still in place. TryUpdate also requires the condition on the old and new
 * values.
 */
using System;
using System.Threading;

class AtomicReference<T> where T : class
{
	private T value;

	public T Value
	{
		get
		{
			return value;
		}
	}

	public AtomicReference()
	{
		value = default(T);
	}

	public AtomicReference(T initialValue)
	{
		value = initialValue;
	}

	public T Exchange(T newValue)
	{
		T obj1;
		T obj2;
		
		do
		{
			obj1 = value;
			obj2 = Interlocked.CompareExchange<T>(ref value, newValue, obj1);
		}
		while (!object.Equals(obj2, obj1));
		
		return obj2;
	}

	public bool Set(T newValue)
	{
		T obj1 = value;
		T obj2 = Interlocked.CompareExchange<T>(ref value, newValue, obj1);
		
		return object.Equals(obj1, obj2);
	}

	public bool TryUpdate(T newValue, Func<T, T, bool> condition)
	{
		T obj1 = value;
		
		if (!condition(obj1, newValue))
			return false;

		T obj2 = Interlocked.CompareExchange<T>(ref value, newValue, obj1);
		
		return object.Equals(obj1, obj2);
	}

	public static implicit operator T(AtomicReference<T> atomic)
	{
		// A null holder converts to null.
		if (atomic == null)
			return default(T);

		return atomic.Value;
	}
}
