using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;

/// <summary>
/// Caches provider's methods and feature support.
/// </summary>
internal class ReflectionMethodCache
{
	public readonly Type KeyType;

	public readonly MethodBase KeyNameGetter;
	public readonly MethodBase SetParametersMethod;
	public readonly MethodBase SetPrivateKeyMethod;
	public readonly MethodBase SetPublicKeyMethod;
	public readonly MethodBase GetPrivateKeyBytesMethod;
	public readonly MethodBase GetPublicKeyBytesMethod;

	public readonly MethodBase SignHashMethod;
	public readonly MethodBase VerifyHashMethod;
	public readonly MethodBase SignDataMethod;
	public readonly MethodBase VerifyDataMethod;
	public readonly MethodBase SharedSecretMethod;
	public readonly MethodBase DisposeMethod;

	public readonly bool SupportsDataOperations;
	public readonly bool SupportsSharedSecret;

	public ReflectionMethodCache(Type sourceType)
	{
		KeyType = sourceType;
		KeyNameGetter = FindSimpleProperty(sourceType, StringLookup.GetString(98078), typeof(string), false);
		SetParametersMethod = FindMethod(sourceType, StringLookup.GetString(85080), true);
		SetPrivateKeyMethod = FindMethod(sourceType, StringLookup.GetString(85065), false);
		SetPublicKeyMethod = FindMethod(sourceType, StringLookup.GetString(85056), true);
		GetPrivateKeyBytesMethod = FindMethod(sourceType, StringLookup.GetString(85093), true);
		GetPublicKeyBytesMethod = FindMethod(sourceType, StringLookup.GetString(85106), true);

		SignHashMethod = FindMethod(sourceType, StringLookup.GetString(85233), false);
		VerifyHashMethod = FindMethod(sourceType, StringLookup.GetString(85159), false);
		SignDataMethod = FindMethod(sourceType, StringLookup.GetString(85340), false);
		VerifyDataMethod = FindMethod(sourceType, StringLookup.GetString(85328), false);
		SharedSecretMethod = FindMethod(sourceType, StringLookup.GetString(85314), false);
		DisposeMethod = FindMethod(sourceType, StringLookup.GetString(85294), false);

		// Data operations count as supported only when both the signing and the verifying data
		// methods exist.
		SupportsDataOperations = (SignDataMethod != null && VerifyDataMethod != null);
		SupportsSharedSecret = (SharedSecretMethod != null);
	}

	#region Container

	private static readonly IDictionary<Type, ReflectionMethodCache> _container = new Dictionary<Type, ReflectionMethodCache>();

	/// <summary>
	/// Gets the method info cache of the most derived type.
	/// </summary>
	/// <param name="sourceType">Type of the source.</param>
	/// <returns></returns>
	public static ReflectionMethodCache GetOrCreate(Type sourceType)
	{
		lock (_container)
		{
			// The lock covers both lookup and insert, so concurrent callers never build two caches
			// for the same type.
			if (_container.TryGetValue(sourceType, out var cache))
			{
				return cache;
			}
			return _container[sourceType] = new ReflectionMethodCache(sourceType);
		}
	}

	/// <summary>
	/// Tries to load method from instance type throws exception is the method
	/// is required to be present call Find in type e.g of that instance
	/// </summary>
	/// <param name="keyType">Type of the key.</param>
	/// <param name="name">The name.</param>
	/// <param name="required">if set to <c>true</c> [required].</param>
	/// <returns></returns>
	private static MethodBase FindMethod(Type keyType, string name, bool required)
	{
		// Only public instance methods are found, and an overload ambiguity throws
		// AmbiguousMatchException from reflection.
		var method = keyType.GetMethod(name);
		if (method == null && required)
		{
			throw new NotSupportedException(StringLookup.GetString(85286));
		}
		return method;
	}

	/// <summary>
	/// Loads the default constructor of the type; throws exception if it is not present.
	/// </summary>
	/// <param name="keyType">Type of the key.</param>
	/// <returns></returns>
	private static MethodBase FindConstructor(Type keyType)
	{
		var method = MethodInfoExtensions.GetDefaultConstructor(keyType);
		if (method == (System.Reflection.ConstructorInfo)null)
		{
			throw new NotSupportedException(StringLookup.GetString(85286));
		}

		return method;
	}

	private static MethodBase FindSimpleProperty(Type keyType, string name, Type type, bool required)
	{
		var property = keyType.GetProperty(name);
		// A property of the wrong type is treated as missing.
		if (property == null || property.PropertyType != type)
		{
			if (required)
			{
				throw new NotSupportedException(StringLookup.GetString(85286));
			}
			return null;
		}

		return property.GetGetMethod();
	}
	#endregion

	#region Dynamic invocation

	/// <summary>
	/// Invokes method on source key.
	/// </summary>
	/// <param name="sourceKey">The source key.</param>
	/// <param name="method">The method.</param>
	/// <param name="parameters">The parameters.</param>
	/// <returns></returns>
	/// <exception cref="CryptographicException"></exception>
	public object InvokeSafely(object sourceKey, MethodBase method, params object[] parameters)
	{
		try
		{
			if (sourceKey == null)
			{
				// With no target, a constructor is invoked to create an instance; any other method
				// is invoked statically.
				if (method is System.Reflection.ConstructorInfo constructorInfo)
				{
					return constructorInfo.Invoke(parameters);
				}
			}
			return method.Invoke(sourceKey, parameters);
		}
		catch (System.Reflection.TargetInvocationException e)
		{
			var internalException = e.InnerException;
			if (internalException == null)
			{
				// no info, just throw standard exception
				throw new CryptographicException(StringLookup.GetString(85495), e);
			}
			// The provider's own message and exception are kept as the inner cause.
			throw new CryptographicException(internalException.Message, internalException);
		}
	}
	#endregion
}
