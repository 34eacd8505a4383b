/*
 * Delegate types for queued tasks and for an emptied queue, plus task status values.
 */
namespace RenroRo.Tasks
{
    public delegate void QueueEmptyDelegate();
    public delegate object TaskDelegate();
    public delegate object TaskDelegateArg(object arg);
    public enum TaskStatus { WaitingForAdd, Queued, Executing, Finished };
}
