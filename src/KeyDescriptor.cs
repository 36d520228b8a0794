/*
 * Holds a mutable key description: an algorithm id, a text label and an optional size. A new
 * instance starts with an empty label and no size, while Algorithm keeps its enum default.
 */
using Rebex.Security.Cryptography;

internal class KeyDescriptor {
    private AsymmetricKeyAlgorithmId algorithm;
    private string label;
    private int? size;

    public KeyDescriptor() {
        Label = string.Empty;
        Size = null;
    }

    public AsymmetricKeyAlgorithmId Algorithm {
        get { return algorithm; }
        set { algorithm = value; }
    }

    public string Label {
        get { return label; }
        set { label = value; }
    }

    public int? Size {
        get { return size; }
        set { size = value; }
    }

    public bool HasLabel {
        get { return !string.IsNullOrEmpty(Label); }
    }

    public bool IsEmpty() {
        // Algorithm is not checked here; with no label, a size of null, 0 or -1 all count as
        // empty, but a size of 1 does not.
        return string.IsNullOrEmpty(Label) && (!Size.HasValue || Size.GetValueOrDefault() <= 0);
    }

    public override string ToString() {
        return StringUtilities.Format(StringLookup.GetString(88466), Algorithm, Label, Size);
    }
}
