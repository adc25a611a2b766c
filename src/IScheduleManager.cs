using System;

namespace ZENVAFEN.CronTaskScheduler
{
    /// <summary>
    /// Registers tasks, ties them to cron schedules and reports run counts.
    /// </summary>
    public interface IScheduleManager
    {
        /// <summary>
        ///     Add a task defintion that can be scheduled on a schedule or manually called with
        ///     the RunNow methods
        /// </summary>
        /// <param name="taskDefinition"></param>
        TaskDefinition AddTaskDefinition(TaskDefinition taskDefinition);

        /// <summary>
        ///     Add a task definition to schedule and scheduled
        /// </summary>
        TaskDefinition AddTaskDefinition(string cronTabExpression, TaskDefinition taskDefinition);

        /// <summary>
        /// Schedules and statistics for cleared definitions remain.
        /// </summary>
        void ClearAllTaskDefinitions();

        /// <summary>
        ///     Return the value of when the CronTab Expression will run next after the startTime
        /// </summary>
        DateTime GetNextScheduledTime(DateTime startTime, string cronTabExpression);

        /// <summary>
        ///     Get the next schedule time for a task definition (in minute intervals)
        /// </summary>
        DateTime? GetNextScheduledTime(DateTime startTime, TaskDefinition taskDefinition);

        /// <summary>
        /// Sum of successes and errors across all tasks, including those cleared from the
        /// definition list.
        /// </summary>
        int GetRunCount();

        /// <summary>
        /// Accepts a UniqueID or a TaskName that matches exactly one task; otherwise throws.
        /// </summary>
        int GetRunCount(string taskName);

        /// <summary>
        ///     Returns true if there are pending tasks being orchestrated to run
        /// </summary>
        /// <returns></returns>
        bool HasPendingTasks();

        /// <summary>
        ///     Returns true if any tasks are executing
        /// </summary>
        bool IsBusy();

        /// <summary>
        ///     Immediately runs or queues a task to execute outside of its schedule
        /// </summary>
        void RunNow(string taskName);

        /// <summary>
        /// Queues the given definition without updating LastRunTime and without checking that it
        /// was registered.
        /// </summary>
        void RunNow(TaskDefinition taskDefinition);

        /// <summary>
        ///     Start processing any schedules waiting to execute and queueing them up to run
        /// </summary>
        void Start();

        /// <summary>
        ///     Stop processing any schedules from queueing up new tasks to run
        ///     You can force close all tasks in queue if you pass in <c>forceClose==true</c>
        ///     By default, this call with block until tasks in the queue are finished.
        /// </summary>
        void Stop(bool forceClose = false);

        /// <summary>
        ///     Determine if a task exists yet by type
        /// </summary>
        bool TaskExists<T>() where T : StandardTask;

        /// <summary>
        /// Matches on TaskName, not UniqueID.
        /// </summary>
        bool TaskExists(string taskName);
    }
}
