using System;
using System.Collections.Generic;

using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// Represents a collection of private key used for SSH server public-key authentication.
/// </summary>
internal class PrivateKeyCollection : ICollection<SshPrivateKey> {

    private readonly Dictionary<SshHostKeyAlgorithm, SshPrivateKey> keys;
    private bool readOnly;

    internal PrivateKeyCollection() {
        this.keys = new Dictionary<SshHostKeyAlgorithm, SshPrivateKey>();
    }

    /// <summary>
	/// Adds the specified private key to the collection.
	/// </summary>
	/// <param name="sshPrivateKey">The <see cref="SshPrivateKey"/> to add.</param>
	public void Add(SshPrivateKey sshPrivateKey) {
		if (sshPrivateKey == null)
            throw new ArgumentNullException(StringLookup.GetString(121250));
		// Certificate-backed keys are stored under the algorithm combined with the Certificate
		// flag, so a plain RSA key and an RSA certificate key can both be present.
		SshHostKeyAlgorithm keyAlgorithm = GetKeyAlgorithm(sshPrivateKey);

		Certificate certificate = null;
		switch (keyAlgorithm) {
			// Certificate keys keep their certificate so that the shared checks below can verify
			// it carries a private key.
			case SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate:
			case SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate:
				certificate = sshPrivateKey.Certificate;
				goto case SshHostKeyAlgorithm.DSS;
			// Certificate alone means a certificate whose key is neither RSA nor DSA, and such
			// keys are rejected.
			case SshHostKeyAlgorithm.Certificate:
				throw new ArgumentException(StringLookup.GetString(121428));
			case SshHostKeyAlgorithm.ECDsaNistP256:
				// Every EC and Ed25519 key first checks platform support, so an unsupported key is
				// refused here rather than failing at handshake time.
				if (!DiffieHellmanHelper.IsKeyValid(AsymmetricKeyAlgorithmId.ECDsa, StringLookup.GetString(20762), 0))
					throw new NotSupportedException(StringLookup.GetString(121462));
				goto case SshHostKeyAlgorithm.DSS;
			case SshHostKeyAlgorithm.ECDsaNistP384:
				if (!DiffieHellmanHelper.IsKeyValid(AsymmetricKeyAlgorithmId.ECDsa, StringLookup.GetString(20762), 0))
					throw new NotSupportedException(StringLookup.GetString(121404));
				goto case SshHostKeyAlgorithm.DSS;
			case SshHostKeyAlgorithm.ECDsaNistP521:
				if (!DiffieHellmanHelper.IsKeyValid(AsymmetricKeyAlgorithmId.ECDsa, StringLookup.GetString(20762), 0))
					throw new NotSupportedException(StringLookup.GetString(121538));
				goto case SshHostKeyAlgorithm.DSS;
            case SshHostKeyAlgorithm.ED25519:
                if (!DiffieHellmanHelper.IsKeyValid(AsymmetricKeyAlgorithmId.ECDsa, StringLookup.GetString(20762), 0))
                    throw new NotSupportedException(StringLookup.GetString(121480));
                goto case SshHostKeyAlgorithm.DSS;
			case SshHostKeyAlgorithm.RSA:
			// Shared checks for every accepted algorithm: the collection must be writable, the
			// algorithm slot must be free, and a certificate must hold its private key.
			case SshHostKeyAlgorithm.DSS:
				if (this.readOnly)
                    throw new InvalidOperationException(StringLookup.GetString(121697));
				// A second key for the same algorithm throws instead of replacing the first;
				// remove the old key before adding a new one.
				if (this.keys.ContainsKey(keyAlgorithm))
                    throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(121644), keyAlgorithm));
				if (certificate != null && !certificate.HasPrivateKey())
                    throw new InvalidOperationException(StringLookup.GetString(121808));
				break;
			default:
                throw new ArgumentException(StringLookup.GetString(121689));
		}

		this.keys.Add(keyAlgorithm, sshPrivateKey);
	}

	/// <summary>
	/// Removes the specified key from the collection.
	/// </summary>
	/// <param name="sshPrivateKey">The <see cref="SshPrivateKey"/> to remove.</param>
	/// <returns>
	///  <c>true</c> if <paramref name="sshPrivateKey"/> is successfully
	///     removed; otherwise, <c>false</c>. This method also returns false if <paramref name="sshPrivateKey"/> was not found.
	/// </returns>
	public bool Remove(SshPrivateKey sshPrivateKey) {
        if (sshPrivateKey == null) {
            throw new ArgumentNullException(StringLookup.GetString(121250));
        }
        if (this.readOnly) {
            throw new InvalidOperationException(StringLookup.GetString(121697));
        }
        // Removal uses the same slot mapping as Add, and it removes only when that slot holds this
        // very instance, compared by reference.
        SshHostKeyAlgorithm sshHostKeyAlgorithm = PrivateKeyCollection.GetKeyAlgorithm(sshPrivateKey);
        SshPrivateKey sshPrivateKey2;
        if (!this.keys.TryGetValue(sshHostKeyAlgorithm, out sshPrivateKey2)) {
            return false;
        }
        if (sshPrivateKey != sshPrivateKey2) {
            return false;
        }
        return this.keys.Remove(sshHostKeyAlgorithm);
    }

	/// <summary>
	/// Without a certificate the key's own algorithm is used; with one, the certificate's algorithm
	/// decides the slot.
	/// </summary>
	private static SshHostKeyAlgorithm GetKeyAlgorithm(SshPrivateKey key) {
		Certificate certificate = key.Certificate;
		if (certificate == null) {
			return key.KeyAlgorithm;
		}
		KeyAlgorithm keyAlgorithm = certificate.KeyAlgorithm;
		switch (keyAlgorithm) {
			case KeyAlgorithm.RSA:
				return SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate;
			case KeyAlgorithm.DSA:
				return SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate;
			default:
				return SshHostKeyAlgorithm.Certificate;
		}
	}

	/// <summary>
	/// Removes all keys from the collection.
	/// </summary>
	public void Clear() {
        if (this.readOnly) {
            throw new InvalidOperationException(StringLookup.GetString(121697));
        }
        this.keys.Clear();
    }

	/// <summary>
	/// Determines whether the collection contains the specified key.
	/// </summary>
	/// <param name="sshPrivateKey">The key to locate.</param>
	/// <returns>
	/// <c>true</c> if <paramref name="sshPrivateKey" /> is found in the collection, <c>false</c> otherwise.
	/// </returns>
	public bool Contains(SshPrivateKey sshPrivateKey) {
        if (sshPrivateKey == null) {
            throw new ArgumentNullException(StringLookup.GetString(121250));
        }
        // This is a linear search over the values, which stays cheap because there is at most one
        // key per algorithm.
        return this.keys.ContainsValue(sshPrivateKey);
    }

	void ICollection<SshPrivateKey>.CopyTo(SshPrivateKey[] array, int index) {
        this.keys.Values.CopyTo(array, index);
    }

	/// <summary>
	/// Gets the number of keys contained in the collection.
	/// </summary>
	/// <value>
	/// The number of keys contained in the collection.
	/// </value>
	public int Count {
        get { return this.keys.Count; }
    }

    /// <summary>
	/// Gets a value indicating whether the collection is read-only.
	/// </summary>
	/// <value>
	/// <c>true</c> if the collection is read-only; otherwise <c>false</c>.
	/// </value>
	public bool IsReadOnly {
        get { return this.readOnly; }
        // Only internal code can lock or unlock the collection; once locked, Add, Remove and Clear
        // all throw.
        internal set { this.readOnly = value; }
    }

	/// <summary>
	/// Returns an enumerator that iterates through the collection.
	/// </summary>
	/// <returns>
	/// An <see cref="IEnumerator{T}" /> that can be used to iterate through the collection.
	/// </returns>
	public IEnumerator<SshPrivateKey> GetEnumerator() {
        return this.keys.Values.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
	    return this.GetEnumerator();
	}
}
