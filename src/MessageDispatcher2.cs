using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Base of the pipeline nodes. A started node runs ProcessAsync on each item it takes, with the state
/// the previous item left, keeps the state the result box carries, and offers every output to each
/// linked target whose TryProcess accepts it. Sequential and Default nodes handle one item at a time;
/// Multiple nodes handle items of different execution contexts side by side, and the items of one
/// context in order. Start and Complete pass on to the linked targets, so starting or completing the
/// head of a chain starts or completes the whole chain.
/// </summary>
internal abstract class MessageDispatcher2<T0, T1, T2> : DataflowNodeBase, IChainedHandler<T0, T1>
{
	private readonly object m_sync;

	private readonly Func<T0, IExecutionContext, bool> m_filter;

	private readonly Mode3 m_mode;

	private readonly List<IRequestHandler<T1>> m_targets;

	// One queue per lane: a single lane for Sequential and Default nodes, one per execution context
	// for Multiple nodes. A lane stays registered while its worker runs.
	private readonly Dictionary<object, Queue<ContextValue<T0>>> m_lanes;

	private readonly TaskCompleter<object> m_completion;

	private readonly int m_id;

	private int m_state;

	private T2 m_value;

	protected MessageDispatcher2(Func<T0, IExecutionContext, bool> filter, Mode3 mode, params IRequestHandler<T1>[] targets)
	{
		m_sync = new object();
		m_filter = filter;
		m_mode = mode;
		m_targets = new List<IRequestHandler<T1>>(targets);
		m_lanes = new Dictionary<object, Queue<ContextValue<T0>>>(ReferenceEqualityComparer<object>.Instance);
		m_completion = new TaskCompleter<object>();
		m_id = NextId();
		m_state = StateUnstarted;
		m_value = default(T2);
	}

	public string Name { get; set; }

	public IEnumerable<ITreeItem> Children
	{
		get
		{
			lock (m_sync)
			{
				return m_targets.ToArray();
			}
		}
	}

	/// <summary>
	/// Completes once the node has completed, or faults with the error it failed with.
	/// </summary>
	public Task Completion
	{
		get { return m_completion.Task; }
	}

	/// <summary>
	/// When true, an item whose processing fails is dropped and the node goes on with the next one;
	/// otherwise the failure fails the node.
	/// </summary>
	protected virtual bool IsRestartable
	{
		get { return false; }
	}

	protected abstract Task<ResultBox<T2, T1>> ProcessAsync(ContextValue<T0> item, T2 state);

	public void LinkTo(IRequestHandler<T1> target)
	{
		lock (m_sync)
		{
			m_targets.Add(target);
		}
	}

	public void Start()
	{
		lock (m_sync)
		{
			// Links may form cycles, so a node is reached again while it runs; that is not an error.
			if (m_state == StateStarted || m_state == StateCompleting)
				return;

			if (m_state != StateUnstarted)
				throw new InvalidOperationException(StartFailedMessage + Describe());

			m_state = StateStarted;
		}

		foreach (ITreeItem child in Children)
		{
			child.Start();
		}
	}

	/// <summary>
	/// Takes no more items; once the items already taken are done, the node completes and then
	/// completes its targets.
	/// </summary>
	public void Complete()
	{
		lock (m_sync)
		{
			if (m_state == StateUnstarted)
				throw new InvalidOperationException(StopFailedMessage + Describe());

			if (m_state != StateStarted)
				return;

			m_state = StateCompleting;
			if (m_lanes.Count != 0)
				return;
		}

		Finish();
	}

	/// <summary>
	/// Drops the items not yet processed, faults the node and fails its targets.
	/// </summary>
	public void Fail(Exception error)
	{
		lock (m_sync)
		{
			if (m_state == StateCompleted || m_state == StateFaulted)
				return;

			m_state = StateFaulted;
			m_lanes.Clear();
		}

		m_completion.TrySetException(error);
		foreach (ITreeItem child in Children)
		{
			ITreeItem target = child;
			DelegateExtensions.InvokeSafely(() => target.Fail(error));
		}
	}

	/// <summary>
	/// True when the node is running and its filter accepts the item; nothing is queued.
	/// </summary>
	public bool TryProcess(T0 request, IExecutionContext context)
	{
		lock (m_sync)
		{
			if (m_state != StateStarted)
				return false;
		}

		return m_filter(request, context);
	}

	/// <summary>
	/// Queues the item; it is processed on the thread pool.
	/// </summary>
	public void Process(T0 request, IExecutionContext context)
	{
		ContextValue<T0> item = new ContextValue<T0>(context, request);
		object key = m_mode == Mode3.Multiple ? (object)context : m_sync;
		Queue<ContextValue<T0>> lane;
		lock (m_sync)
		{
			if (m_state != StateStarted)
				throw new InvalidOperationException(AddItemFailedMessage);

			if (m_lanes.TryGetValue(key, out lane))
			{
				lane.Enqueue(item);
				return;
			}

			lane = new Queue<ContextValue<T0>>();
			lane.Enqueue(item);
			m_lanes.Add(key, lane);
		}

		Task.Run(() => RunLaneAsync(key, lane));
	}

	/// <summary>
	/// Queues the item; the task completes once the item is taken, not when it has been processed.
	/// </summary>
	public Task ProcessAsync(T0 request, IExecutionContext context)
	{
		Process(request, context);
		return CompletedTasks.Completed;
	}

	private async Task RunLaneAsync(object key, Queue<ContextValue<T0>> lane)
	{
		while (true)
		{
			ContextValue<T0> item;
			T2 state;
			bool finish = false;
			lock (m_sync)
			{
				if (m_state == StateFaulted)
					return;

				if (lane.Count == 0)
				{
					m_lanes.Remove(key);
					finish = m_state == StateCompleting && m_lanes.Count == 0;
					item = default(ContextValue<T0>);
					state = default(T2);
				}
				else
				{
					item = lane.Dequeue();
					state = m_value;
				}
			}

			if (!item.IsInitialized)
			{
				if (finish)
					Finish();

				return;
			}

			try
			{
				ResultBox<T2, T1> result = await ProcessAsync(item, state).ConfigureAwait(false);
				lock (m_sync)
				{
					if (m_state == StateFaulted)
						return;

					m_value = result.Key;
				}

				await ForwardAsync(result, item.Context).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				if (!IsRestartable)
				{
					Fail(ex);
					return;
				}
			}
		}
	}

	private async Task ForwardAsync(ResultBox<T2, T1> result, IExecutionContext context)
	{
		IEnumerable<T1> outputs = result.HasValue ? new T1[] { result.Value } : result.Sequence;
		if (outputs == null)
			return;

		IRequestHandler<T1>[] targets;
		lock (m_sync)
		{
			targets = m_targets.ToArray();
		}

		foreach (T1 output in outputs)
		{
			foreach (IRequestHandler<T1> target in targets)
			{
				if (target.TryProcess(output, context))
					await target.ProcessAsync(output, context).ConfigureAwait(false);
			}
		}
	}

	private void Finish()
	{
		lock (m_sync)
		{
			if (m_state != StateCompleting)
				return;

			m_state = StateCompleted;
		}

		m_completion.TrySetResult(null);
		foreach (ITreeItem child in Children)
		{
			DelegateExtensions.InvokeSafely(child.Complete);
		}
	}

	private string Describe()
	{
		return StringUtilities.Format(NodeIdFormat, m_id);
	}
}
