/*
 * Lets callers subscribe with delegates instead of an IObserver by wrapping them in
 * ActionObserver; source and onNext must be non-null, and the other handlers are optional.
 */
using System;

static partial class ObservableExtensions
{
	public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError = null, Action onCompleted = null)
	{
		if (source == null) throw new ArgumentNullException(StringLookup.GetString(40093));
		if (onNext == null) throw new ArgumentNullException(StringLookup.GetString(125559));

		return source.Subscribe(new ActionObserver<T>(onNext, onError, onCompleted));
	}
}
