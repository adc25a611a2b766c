/*
 * Registers task definitions with cron expressions and, once started, checks each minute which
 * schedules fall on the current minute and hands those tasks to the run-time manager. Definitions,
 * schedules and statistics live in the task repository, and a completion handler registered in the
 * constructor updates the statistics. Start must come before Stop, since only Start creates the
 * timer that Stop disposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NCrontab;

namespace ZENVAFEN.CronTaskScheduler
{
    public class ScheduleManager : IScheduleManager
    {
        private INotificationProvider notificationProvider;
        private IRunTimeManager runTimeManager;

        private Timer scheduleTimer;
        private ITaskRepository taskRepository;

        public ScheduleManager(ITaskRepository taskRepository, IRunTimeManager runTimeManager,
            INotificationProvider notificationProvider)
        {
            this.notificationProvider = notificationProvider;
            this.taskRepository = taskRepository;
            this.runTimeManager = runTimeManager;

            notificationProvider.AddRunCompleteHandler(RunComplete);
        }

        public TaskDefinition AddTaskDefinition(TaskDefinition taskDefinition)
        {
            // A missing name or type throws a plain Exception through Require.
            Require("TaskName", taskDefinition.TaskName);
            Require("TaskType", taskDefinition.TaskType);

            // UniqueID defaults to TaskName, so two definitions with the same name and no UniqueID
            // collide.
            taskDefinition.UniqueID = taskDefinition.UniqueID ?? taskDefinition.TaskName;

            if (taskRepository.AllTaskDefinitions.Any(a => a.UniqueID == taskDefinition.UniqueID))
                throw new InvalidOperationException("Task already defined with UniqueID of " + taskDefinition.UniqueID);

            // StandardTask subclasses default to StandardTaskExecutor; any other type must name an
            // executor, or Require throws.
            if (taskDefinition.TaskType.IsSubclassOf(typeof (StandardTask))
                && taskDefinition.ExecutorType == null)
                taskDefinition.ExecutorType = typeof (StandardTaskExecutor);
            else if (taskDefinition.ExecutorType == null)
                Require("ExecutorType", taskDefinition.ExecutorType);

            taskRepository.AllTaskDefinitions.Add(taskDefinition);
            // Stats start at zero; the stored instance is returned and serves as the dictionary
            // key.
            taskRepository.RunStats.Add(taskDefinition, new RunStat());

            return taskDefinition;
        }

        public TaskDefinition AddTaskDefinition(string cronTabExpression, TaskDefinition taskDefinition)
        {
            // Parsed before anything is stored: a bad expression throws here, not on the timer
            // thread at the next minute tick, where it would end the process.
            CrontabSchedule.Parse(cronTabExpression);
            taskDefinition = AddTaskDefinition(taskDefinition);
            AddSchedule(cronTabExpression, taskDefinition);
            return taskDefinition;
        }

        public void ClearAllTaskDefinitions()
        {
            // Only the definition list is emptied; RunStats and Schedules keep their entries.
            taskRepository.AllTaskDefinitions.Clear();
        }

        public DateTime GetNextScheduledTime(DateTime startTime, string cronTabExpression)
        {
            // The start minute itself counts: NCrontab looks after its base time, so the base is
            // the minute before.
            startTime = startTime.ToTheMinute();

            // Parse throws on an invalid expression.
            CrontabSchedule schedule = CrontabSchedule.Parse(cronTabExpression);

            DateTime next = schedule.GetNextOccurrence(startTime.AddMinutes(-1));

            next = next.ToTheMinute();

            return next;
        }

        /// <summary>
        /// Returns null when the definition has no schedule; otherwise the earliest next time over
        /// its expressions, e.g. "30 * * * *" and "0 * * * *" from 10:20 give 10:30.
        /// </summary>
        public DateTime? GetNextScheduledTime(DateTime startTime, TaskDefinition taskDefinition)
        {
            if (!taskRepository.Schedules.ContainsKey(taskDefinition))
                return null;

            // Get all possibilties
            var dates = taskRepository.Schedules[taskDefinition].Select(s => GetNextScheduledTime(startTime, s)).ToList();

            // Return the earliest item
            return dates.Min();
        }

        public int GetRunCount()
        {
            return taskRepository.RunStats.Sum(rs => rs.Value.Error + rs.Value.Success);
        }

        public int GetRunCount(string taskName)
        {
            // GetDef throws when the name is unknown or ambiguous; a definition without stats gets
            // a fresh zero entry.
            RunStat rs = GetRunStat(GetDef(taskName));
            return rs.Error + rs.Success;
        }

        public bool HasPendingTasks()
        {
            return runTimeManager.PendingTasks.Count > 0;
        }

        public bool IsBusy()
        {
            return runTimeManager.ExecutingTasks.Count > 0;
        }

        public void RunNow(string taskName)
        {
            var def = GetDef(taskName);
            // LastRunTime is stamped here at queue time and overwritten when the run completes.
            GetRunStat(def).LastRunTime = DateTime.Now;
            runTimeManager.QueueTask(def);
        }

        public void RunNow(TaskDefinition taskDefinition)
        {
            // Scheduled runs take this path; it queues with no lookup and no stats update.
            runTimeManager.QueueTask(taskDefinition);
        }

        public void Start()
        {
            // The first tick falls on the next minute boundary, then one follows every minute;
            // started at 10:15:42 it waits 18 s, and at second 0 a full minute.
            scheduleTimer = new Timer(QueueScheduledTasks, this, TimeSpan.FromSeconds(60 - DateTime.Now.Second),
                TimeSpan.FromMinutes(1));
        }

        public void Stop(bool forceClose = false)
        {
            // Without force and with work executing, polls every 100 ms until ExecutingTasks is
            // empty, without waiting for pending items; otherwise the tracking lists are cleared.
            if (!forceClose && IsBusy())
                while (IsBusy())
                    Thread.Sleep(100);
            else
                runTimeManager.EndAllTasks();
            // Throws if Start was never called, since scheduleTimer is only assigned there.
            scheduleTimer.Dispose();
            scheduleTimer = null;
        }

        public bool TaskExists<T>() where T : StandardTask
        {
            // Exact type match only; subclasses of T do not count.
            return taskRepository.AllTaskDefinitions.Any(a => a.TaskType == typeof (T));
        }

        public bool TaskExists(string taskName)
        {
            // Matches TaskName only, not UniqueID.
            return taskRepository.AllTaskDefinitions.Any(a => a.TaskName == taskName);
        }

        /// <summary>
        /// The due schedules are snapshotted with ToList before any task is queued.
        /// </summary>
        private static void QueueScheduledTasks(object state)
        {
            var sm = state as ScheduleManager;
            sm.taskRepository.Schedules.Where(s => sm.IsReadyToRunNow(s))
                .ToList()
                .ForEach(f => sm.RunNow(f.Key));
        }

        private void AddSchedule(string cronTabExpression, TaskDefinition taskDefinition)
        {
            if (!taskRepository.Schedules.ContainsKey(taskDefinition))
                taskRepository.Schedules.Add(taskDefinition, new List<string>());

            taskRepository.Schedules[taskDefinition].Add(cronTabExpression);
        }

        /// <summary>
        /// UniqueID wins; otherwise the name must match exactly one definition. E.g. with two
        /// "Backup" tasks with IDs "b1" and "b2", "b1" resolves and "Backup" throws.
        /// </summary>
        private TaskDefinition GetDef(string taskNameOrUniqueId)
        {
            // First look for unique Id
            var def = taskRepository.AllTaskDefinitions.FirstOrDefault(f => f.UniqueID == taskNameOrUniqueId);
            if (def != null)
                return def;

            // Look for name match
            var nameMatches = taskRepository.AllTaskDefinitions.Where(f => f.TaskName == taskNameOrUniqueId);

            if (nameMatches.Count() == 1)
                return nameMatches.First();

            throw new InvalidOperationException("Task not found with UniqueID or name of " + taskNameOrUniqueId);
        }

        private TaskDefinition GetDef(Type taskType)
        {
            return taskRepository.AllTaskDefinitions.FirstOrDefault(f => taskType == f.TaskType);
        }

        private RunStat GetRunStat(TaskDefinition taskDefinition)
        {
            // Creates a zero entry on first request, so callers never get null.
            if (!taskRepository.RunStats.ContainsKey(taskDefinition))
                taskRepository.RunStats.Add(taskDefinition, new RunStat());

            return taskRepository.RunStats[taskDefinition];
        }

        private bool IsReadyToRunNow(KeyValuePair<TaskDefinition, List<string>> scheduledTask)
        {
            DateTime now = DateTime.Now.ToTheMinute();

            DateTime? next = GetNextScheduledTime(now, scheduledTask.Key);

            // Due only when the earliest next time at or after this truncated minute is that
            // minute; a tick at 10:16:00.03 checks 10:16:00.
            return next != null && next == now;
        }

        private void Require(string propertyName, object value)
        {
            if (value == null)
                throw new Exception("Property cannot be null: " + propertyName);
        }

        private void RunComplete(TaskRunResult result)
        {
            // Parallel tasks complete on several threads at once; unlocked, counts were lost.
            lock (taskRepository)
            {
                // Counts each completed run as a success or an error by its result flag and stamps
                // LastRunTime with the completion time.
                RunStat r = GetRunStat(result.TaskDefinition);
                r.LastRunTime = DateTime.Now;
                if (result.Success)
                    r.Success++;
                else
                    r.Error++;
            }
        }
    }
}
