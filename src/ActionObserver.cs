/*
 * Adapts up to three delegates into an IObserver so callers can subscribe with lambdas. The error
 * and completion delegates may be null and are then skipped, while onNext is always invoked.
 */
using System;

partial class ObservableExtensions
{
	class ActionObserver<T> : IObserver<T>
	{
		readonly Action<T> _onNext;
		readonly Action<Exception> _onError;
		readonly Action _onCompleted;

		public ActionObserver(Action<T> onNext, Action<Exception> onError, Action onCompleted)
		{
			this._onNext = onNext;
			this._onError = onError;
			this._onCompleted = onCompleted;
		}

		public void OnNext(T value) { this._onNext(value); }

		public void OnError(Exception error) { if (this._onError != null) this._onError(error); }

		public void OnCompleted() { if (this._onCompleted != null) this._onCompleted(); }
	}
}
