/// <summary>
/// Caches Diffie-Hellman group parameters by key size in bits, limited to multiples of 512 within a
/// configurable range that may not go beyond 512–4096. GetParameters generates and stores a new set
/// when none is cached for a size; otherwise it rotates through the stored sets using one shared
/// counter. AddParameters finds a supplied set's key size by importing it, then files the set under
/// that size. Range checks apply both when storing and when fetching. The sizes array, rebuilt
/// whenever the range changes, feeds GetSizesBelow.
/// </summary>
public class DiffieHellmanPool {
    private int minSize;
    private int maxSize;
    private System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Rebex.Security.Cryptography.DiffieHellmanParameters>> cache;
    private int[] sizes;
    private int counter;

    public DiffieHellmanPool() {
        minSize = 512;
        maxSize = 4096;
        cache = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Rebex.Security.Cryptography.DiffieHellmanParameters>>();
        UpdateSizes();
    }

    public void SetSizeRange(int minSize, int maxSize) {
        // Min equal to max is allowed. The cache is not cleared here, but sets outside the new
        // range are rejected by CheckSize in GetParameters.
        if (minSize < 512 || maxSize > 4096 || maxSize < minSize) {
            throw new System.InvalidOperationException(StringLookup.GetString(116434));
        }
        this.minSize = minSize;
        this.maxSize = maxSize;
        UpdateSizes();
    }

    public void GetSizeRange(out int minSize, out int maxSize) {
        minSize = this.minSize;
        maxSize = this.maxSize;
    }

    private void UpdateSizes() {
        System.Collections.Generic.List<int> valid = new System.Collections.Generic.List<int>();
        // Every multiple of 512 up to 4096; for a range of 1000–3000 the kept sizes are 1024,
        // 1536, 2048 and 2560.
        int[] candidates = new int[] { 512, 1024, 1536, 2048, 2560, 3072, 3584, 4096 };
        foreach (int size in candidates) {
            if (IsValidSize(size)) {
                valid.Add(size);
            }
        }
        sizes = valid.ToArray();
    }

    public bool IsValidSize(int size) {
        // A non-zero low 9 bits means the size is not a multiple of 512; for example, 1000 & 511 =
        // 488.
        if ((size & 511) != 0) {
            return false;
        }
        if (size < minSize) {
            return false;
        }
        if (size > maxSize) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the allowed sizes at or above the given size, ascending, despite the name.
    /// </summary>
    public int[] GetSizesBelow(int minimumSize) {
        System.Collections.Generic.List<int> result = new System.Collections.Generic.List<int>();
        foreach (int size in sizes) {
            if (size >= minimumSize) {
                result.Add(size);
            }
        }
        return result.ToArray();
    }

    private void CheckSize(int size) {
        if ((size & 511) != 0) {
            throw new System.InvalidOperationException(StringLookup.GetString(116474));
        }
        if (size < minSize) {
            throw new System.InvalidOperationException(StringLookup.GetString(116414));
        }
        if (size > maxSize) {
            throw new System.InvalidOperationException(StringLookup.GetString(116396));
        }
    }

    public Rebex.Security.Cryptography.DiffieHellmanParameters GetParameters(int size) {
        CheckSize(size);
        System.Collections.Generic.List<Rebex.Security.Cryptography.DiffieHellmanParameters> list;
        cache.TryGetValue(size, out list);
        if (list == null) {
            // Goes through AddParameters, so the new set's key size is measured and checked again
            // before it is cached.
            Rebex.Security.Cryptography.DiffieHellmanParameters parameters = DiffieHellmanHelper.GenerateDiffieHellmanParameters(size);
            AddParameters(parameters);
            return parameters;
        }
        // The counter is shared across all sizes, so which item is picked also depends on requests
        // for other sizes; with 3 cached sets and counter 7, item 1 is returned.
        int index = counter++;
        return list[index % list.Count];
    }

    public void ClearCache() {
        cache.Clear();
    }

    public void AddParameters(Rebex.Security.Cryptography.DiffieHellmanParameters parameters) {
        using (DiffieHellmanHelper helper = new DiffieHellmanHelper()) {
            try {
                helper.ImportDiffieHellman(parameters);
            } catch (System.Security.Cryptography.CryptographicException ex) {
                // Import failures are rethrown as InvalidOperationException, with the original
                // exception kept as the inner exception.
                throw new System.InvalidOperationException(StringLookup.GetString(116571), ex);
            }
            int keySize = helper.KeySize;
            StoreParameters(parameters, keySize);
        }
    }

    internal void StoreParameters(Rebex.Security.Cryptography.DiffieHellmanParameters parameters, int keySize) {
        // An out-of-range size throws before anything is stored.
        CheckSize(keySize);
        System.Collections.Generic.List<Rebex.Security.Cryptography.DiffieHellmanParameters> list;
        cache.TryGetValue(keySize, out list);
        if (list == null) {
            list = new System.Collections.Generic.List<Rebex.Security.Cryptography.DiffieHellmanParameters>();
            cache.Add(keySize, list);
        }
        list.Add(parameters);
    }
}
