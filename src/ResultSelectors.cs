/*
 * Supplies the delegates and the predicate that route handshake results to visitable operations.
 * GetResultFactory wraps a CipherSpec2 in a Tls13Error result. GetSessionFactory emits the
 * context's TransferOperation or holds it back, and GetSessionResultFactory emits the context's
 * EntryCollector as a successful result.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

internal static class ResultSelectors
{
	public static Func<CipherSpec2, Task<Tls13Result<IVisitable>>> GetResultFactory()
	{
		return (CipherSpec2 spec) =>
		{
			Tls13Error error = new Tls13Error(spec);
			return TaskExtensions2.ToTask<Tls13Result<IVisitable>>(MonadExtensions.ToResult<IVisitable>(error));
		};
	}

	public static Func<HandshakeContext, UnitValue, IExecutionContext, Task<ResultBox<UnitValue, IVisitable>>> GetSessionFactory()
	{
		return delegate(HandshakeContext handshake, UnitValue unit, IExecutionContext context)
		{
			TransferOperation operation = context.RetryPolicy as TransferOperation;
			// With more than one active attempt, the operation advances through NextAttempt and
			// nothing is emitted. For example, ActiveCount 2 gives an empty sequence, while
			// ActiveCount 1 emits the operation itself.
			if (operation.ActiveCount > 1)
			{
				operation.NextAttempt();
				return TaskExtensions2.ToTask<ResultBox<UnitValue, IVisitable>>(ResultFactory.CreateSequence<IVisitable, UnitValue>(UnitValue.Instance, Enumerable.Empty<IVisitable>()));
			}
			IVisitable visitable = operation as IVisitable;
			return TaskExtensions2.ToTask<ResultBox<UnitValue, IVisitable>>(ResultFactory.CreateValue<IVisitable, UnitValue>(UnitValue.Instance, visitable));
		};
	}

	public static Func<HandshakeParameters, UnitValue, IExecutionContext, Task<ResultBox<UnitValue, Tls13Result<IVisitable>>>> GetSessionResultFactory()
	{
		return delegate(HandshakeParameters parameters, UnitValue unit, IExecutionContext context)
		{
			EntryCollector collector = context.RetryPolicy as EntryCollector;
			IVisitable visitable = collector;
			return TaskExtensions2.ToTask<ResultBox<UnitValue, Tls13Result<IVisitable>>>(ResultFactory.CreateValue<Tls13Result<IVisitable>, UnitValue>(UnitValue.Instance, MonadExtensions.Wrap<IVisitable>(visitable)));
		};
	}

	public static bool MatchesSuccess(Tls13Result<HandshakeParameters> result, IExecutionContext context)
	{
		// As in PipelineFactory.Matches, errors always match. Here, though, a value matches only
		// when it is Completed with MessageType ApplicationData rather than Alert.
		Func<Tls13Error, bool> onError = (Tls13Error error) => true;
		return result.Match<bool>(onError, (HandshakeParameters parameters) => parameters.Status == HandshakeStatus.Completed && parameters.MessageType == AlertLevel.ApplicationData);
	}
}
