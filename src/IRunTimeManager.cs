/*
 * Contract for queueing task definitions to run and tracking which are pending or executing.
 */
using System.Collections.Generic;

namespace ZENVAFEN.CronTaskScheduler
{
    public interface IRunTimeManager
    {
        ICollection<TaskDefinition> ExecutingTasks { get; }
        ICollection<TaskDefinition> PendingTasks { get; }

        void EndAllTasks();

        void QueueTask(TaskDefinition task);
    }
}
