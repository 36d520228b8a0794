/*
 * Supplies the delegates that turn a PublicKeyAlgorithm descriptor into a concrete
 * AsymmetricKeyBase object, plus a static table from algorithm full names to those delegates. Each
 * factory property wraps one private Create method, and each Create method passes the descriptor
 * straight to one implementation's constructor.
 */
using System;
using System.Collections.Generic;

internal static class InstanceFactories
{
	/// <summary>
	/// Filled once by the static constructor and keyed by AlgorithmName.FullName strings, so
	/// Dictionary.Add throws if two entries share a FullName.
	/// </summary>
	private static Dictionary<string, Func<PublicKeyAlgorithm, AsymmetricKeyBase>> factoriesByName;

	static InstanceFactories()
	{
		factoriesByName =
			new Dictionary<string, Func<PublicKeyAlgorithm, AsymmetricKeyBase>>
			{
				{
					AlgorithmName.BaseEleven.FullName,
					DsaFactory
				},

				{
					AlgorithmName.FamilyAFirst.FullName,
					EcdhFactory
				},

				{
					AlgorithmName.FamilyASecond.FullName,
					EcdhFactory
				},

				{
					AlgorithmName.FamilyAThird.FullName,
					EcdhFactory
				},

				{
					AlgorithmName.FamilyBFirst.FullName,
					EcdsaFactory
				},

				{
					AlgorithmName.FamilyBSecond.FullName,
					EcdsaFactory
				},

				{
					AlgorithmName.FamilyBThird.FullName,
					EcdsaFactory
				},

				{
					AlgorithmName.BaseOne.FullName,
					EcdhFactory
				},

				{
					AlgorithmName.BaseTwo.FullName,
					EcdhFactory
				},

				{
					AlgorithmName.BaseThree.FullName,
					EcdhFactory
				},

				{
					AlgorithmName.BaseFour.FullName,
					EcdsaFactory
				},

				{
					AlgorithmName.BaseFive.FullName,
					EcdsaFactory
				},

				{
					AlgorithmName.BaseSix.FullName,
					EcdsaFactory
				},

				{
					AlgorithmName.FamilyAFourth.FullName,
					EcdhFactory
				},

				{
					AlgorithmName.BaseTen.FullName,
					RsaFactory
				}
			};
	}

	public static Func<PublicKeyAlgorithm, AsymmetricKeyBase> RsaFactory
	{
		// A new delegate is built on every read; two reads are equal by delegate equality but are
		// not the same reference.
		get { return new Func<PublicKeyAlgorithm, AsymmetricKeyBase>(CreateSignatureProvider); }
	}

	public static Func<PublicKeyAlgorithm, AsymmetricKeyBase> DsaFactory
	{
		get { return new Func<PublicKeyAlgorithm, AsymmetricKeyBase>(CreateSignatureAlgorithm); }
	}

	public static Func<PublicKeyAlgorithm, AsymmetricKeyBase> EcdsaFactory
	{
		get { return new Func<PublicKeyAlgorithm, AsymmetricKeyBase>(CreatePkcs1Algorithm); }
	}

	public static Func<PublicKeyAlgorithm, AsymmetricKeyBase> EcdhFactory
	{
		// The delegate builds an RsaPublicKeyAlgorithm, and PublicKeyAlgorithm attaches it to
		// every ECDH-id entry.
		get { return new Func<PublicKeyAlgorithm, AsymmetricKeyBase>(CreatePublicKeyAlgorithm); }
	}

	private static AsymmetricKeyBase CreatePublicKeyAlgorithm(
		PublicKeyAlgorithm alg)
	{
		return new RsaPublicKeyAlgorithm(alg);
	}

	private static AsymmetricKeyBase CreatePkcs1Algorithm(
		PublicKeyAlgorithm alg)
	{
		return new Pkcs1SignatureAlgorithm(alg);
	}

	private static AsymmetricKeyBase CreateSignatureAlgorithm(
		PublicKeyAlgorithm alg)
	{
		return new RsaSignatureAlgorithm(alg);
	}

	private static AsymmetricKeyBase CreateSignatureProvider(
		PublicKeyAlgorithm alg)
	{
		return new SignatureProvider(alg);
	}
}
