using System;
using System.Threading.Tasks;

internal class TaskHandler<T> : MessageDispatcher2<T, UnitValue, object>
{
    private readonly Func<T, IExecutionContext, Task> action;
    private readonly Func<Task, ResultBox<object, UnitValue>> completionSelector;

    private static ResultBox<object, UnitValue> DefaultResult = ResultFactory.CreateValue<UnitValue, object>(null, UnitValue.Instance);
    private static readonly Task<ResultBox<object, UnitValue>> CompletedResult = CompletedTasks.FromResult<ResultBox<object, UnitValue>>(DefaultResult);

    /// <summary>
    /// The shorter forms adapt an action that takes no context, a predicate that takes no context,
    /// or no predicate at all, which accepts every item.
    /// </summary>
    public TaskHandler(Func<T, IExecutionContext, Task> action, Mode3 mode, Func<T, IExecutionContext, bool> predicate)
        : base(predicate, mode)
    {
        this.action = action;
        completionSelector = GetResult;
    }

    public TaskHandler(Func<T, IExecutionContext, Task> action, Mode3 mode)
        : this(action, mode, AcceptAll)
    {
    }

    public TaskHandler(Func<T, IExecutionContext, Task> action, Mode3 mode, Func<T, bool> predicate)
        : this(action, mode, (item, context) => predicate(item))
    {
    }

    public TaskHandler(Func<T, Task> action, Mode3 mode)
        : this((item, context) => action(item), mode, AcceptAll)
    {
    }

    public TaskHandler(Func<T, Task> action, Mode3 mode, Func<T, IExecutionContext, bool> predicate)
        : this((item, context) => action(item), mode, predicate)
    {
    }

    public TaskHandler(Func<T, Task> action, Mode3 mode, Func<T, bool> predicate)
        : this((item, context) => action(item), mode, (item, context) => predicate(item))
    {
    }

    protected override Task<ResultBox<object, UnitValue>> ProcessAsync(ContextValue<T> item, object state)
    {
        // The action runs synchronously here; only its returned task may still be pending.
        Task task = action(item.Value, item.Context);
        if (task.Status != TaskStatus.RanToCompletion)
        {
            // Pending or unsuccessful work is wrapped so completionSelector turns the finished task into the
            // result.
            return TaskExtensions2.ContinueWithResult<ResultBox<object, UnitValue>>(task, completionSelector);
        }
        // An already successfully finished task shares one cached result, so no continuation is allocated per
        // item.
        return CompletedResult;
    }

    protected override bool IsRestartable
    {
        get { return true; }
    }

    private static bool AcceptAll(T item, IExecutionContext context)
    {
        return true;
    }

    private static ResultBox<object, UnitValue> GetResult(Task task)
    {
        // A fault of the action is rethrown here, so the node sees it as the item's failure.
        TaskExtensions2.WaitUnwrapped(task);
        return DefaultResult;
    }
}
