/*
 * Ties a value to the tree item that owns it and renders its text lazily. Null, strings and other
 * non-sequence objects become a single text. Other sequences are described element by element.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;

internal class ValueDescriptor {
    private const string NullText = "<null>";
    private const string EmptyEnumerableText = "<empty IEnumerable>";

    private readonly Func<string> description;

    public ValueDescriptor(ITreeItem owner, object value) {
        if (owner == null)
            throw new ArgumentNullException(StringLookup.GetString(27376));

        Owner = owner;
        Value = value;
        // Description calls the memoized delegate, so the text is built from Value when first read
        // rather than here.
        description = new Func<string>(BuildDescription);
        description = DelegateExtensions.MemoizeOnce<string>(description);
    }

    public ITreeItem Owner { get; private set; }

    public object Value { get; private set; }

    public string Description { get { return description(); } }

    private string BuildDescription() {
        if (Value == null)
            return StringLookup.GetString(27564);

        IEnumerable sequence = Value as IEnumerable;
        // Strings are IEnumerable but are excluded so they print as themselves, not character by
        // character.
        if (sequence != null && sequence.GetType() != typeof(string))
            return DescribeSequence(sequence);

        return Value.ToString();
    }

    private static string DescribeSequence(IEnumerable sequence) {
        // The sequence is enumerated once, at description time; a lone null element is shown as
        // null text.
        object[] items = sequence.Cast<object>().ToArray();
        if (!items.Any())
            return StringLookup.GetString(27557);

        if (items.Length == 1)
            return items[0] == null ? NullText : items[0].ToString();

        // index counts items in order, so each is formatted with its zero-based position. For [a,
        // b, c] the format receives (0, a), (1, b) and (2, c), appended in turn.
        int index = 0;
        StringBuilder builder = items.Aggregate(new StringBuilder(), (text, item) => {
            int current = index;
            index = current + 1;
            return text.AppendFormat(CultureInfo.InvariantCulture, StringLookup.GetString(29777), current, item);
        });
        return builder.ToString();
    }
}
