/*
 * Selects which RunTimeManager queue a task joins and how its runs overlap.
 */
namespace ZENVAFEN.CronTaskScheduler
{
    public enum TaskRunMode
    {
        GlobalSequential,
        GlobalParallel,
        GroupSequential
    }
}
