/*
 * Storage for task definitions, their run statistics and their cron expressions, keyed by
 * definition.
 */
using System.Collections.Generic;

namespace ZENVAFEN.CronTaskScheduler
{
    public interface ITaskRepository
    {
        List<TaskDefinition> AllTaskDefinitions { get; }

        Dictionary<TaskDefinition, RunStat> RunStats { get; }

        Dictionary<TaskDefinition, List<string>> Schedules { get; }
    }
}
