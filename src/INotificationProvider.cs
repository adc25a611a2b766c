/*
 * Contract for registering completion callbacks and announcing each finished task run.
 */
using System;

namespace ZENVAFEN.CronTaskScheduler
{
    public interface INotificationProvider
    {
        void AddRunCompleteHandler(Action<TaskRunResult> handler);

        void RunComplete(TaskRunResult result);
    }
}
