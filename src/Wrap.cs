/*
 * Packs a key with either a single value or a sequence of values. ResultFactory's two methods
 * build the two forms.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

internal static class ResultFactory {
    /// <summary>
    /// Generic parameters are listed in the opposite order from ResultBox's, so
    /// CreateSequence&lt;int, string&gt; returns ResultBox&lt;string, int&gt;.
    /// </summary>
    public static ResultBox<T1, T0> CreateSequence<T0, T1>(T1 a, IEnumerable<T0>  b) {
        return new ResultBox<T1, T0>(a, b);
    }

    public static ResultBox<T1, T0> CreateValue<T0, T1>(T1 a, T0 b) {
        return new ResultBox<T1, T0>(a, b);
    }
}

internal struct ResultBox<T0, T1> {
    [FieldOnly]
    private IEnumerable<T1> _enumerable;
    [FieldOnly]
    private T0 _obj;
    [FieldOnly]
    private bool _hasObj;
    [FieldOnly]
    private bool _hasEnum;
    [FieldOnly]
    private T1 _value;

    public ResultBox(T0 a, IEnumerable<T1> b) {
        // Only the sequence form rejects null; the value form accepts any value.
        if(b == null) {
            throw new ArgumentNullException(StringLookup.GetString(29760));
        }
        _obj = a;
        _enumerable = b;
        _hasObj = true;
        _hasEnum = false;
        _value = default(T1);
    }
    public ResultBox(T0 a, T1 b) {
        _obj = a;
        _value = b;
        _hasObj = true;
        _hasEnum = true;
        _enumerable = null;
    }

    /// <summary>
    /// HasValue is true only for the single-value form, and HasSequence is true for both
    /// constructed forms; only default(ResultBox) has both false.
    /// </summary>
    public bool HasValue { get { return _hasEnum; } }
    public T1 Value { get { return _value; } }

    public IEnumerable<T1> Sequence { get { return _enumerable; } }
    public T0 Key { get { return _obj; } }
    public bool HasSequence { get { return _hasObj; } }
}
