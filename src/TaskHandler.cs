using System;
using System.Threading.Tasks;

internal class TaskHandler<T> : MessageDispatcher2<T, UnitValue, object>
{
    private readonly Func<T, IExecutionContext, Task> action;
    private readonly Func<Task, ResultBox<object, UnitValue>> completionSelector;

    private static ResultBox<object, UnitValue> DefaultResult = ResultFactory.CreateValue<UnitValue, object>(null, UnitValue.Instance);
    private static readonly Task<ResultBox<object, UnitValue>> CompletedResult = CompletedTasks.FromResult<ResultBox<object, UnitValue>>(DefaultResult);

    protected override Task<ResultBox<object, UnitValue>> ProcessAsync(ContextValue<T> item, object state)
    {
        // The action runs synchronously here; only its returned task may still be pending.
        Task task = action(item.Value, item.Context);
        if (!task.IsCompleted)
        {
            // Pending work is wrapped so completionSelector turns the finished task into the
            // result.
            return TaskExtensions2.ContinueWithResult<ResultBox<object, UnitValue>>(task, completionSelector);
        }
        // An already finished task shares one cached result, so no continuation is allocated per
        // item.
        return CompletedResult;
    }

    protected override bool IsRestartable
    {
        get { return true; }
    }
}
