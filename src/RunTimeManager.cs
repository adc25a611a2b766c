/*
 * Turns queued task definitions into thread-pool runs according to their run mode. QueueTask files
 * each definition into one of three queues and into the pending list. A 100 ms timer then starts
 * every parallel task, one global-sequential task at a time and one task per group at a time. A
 * continuation removes each finished task from the executing list and reports its result through
 * the notification provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZENVAFEN.CronTaskScheduler
{
    public class RunTimeManager : IRunTimeManager
    {
        private INotificationProvider notificationProvider;

        /// <summary>
        /// Started in the constructor with no delay; callbacks that overlap are serialized by
        /// queueLock.
        /// </summary>
        private Timer queueTimer;

        // Tasks are queued, started and finished on different threads; the queues and the
        // tracking lists are changed only under this lock.
        private object queueLock = new object();

        // Manage the queuing of tasks
        private Queue<TaskDefinition> qGlobalParallel = new Queue<TaskDefinition>();
        private Queue<TaskDefinition> qGlobalSeq = new Queue<TaskDefinition>();
        /// <summary>
        /// One FIFO queue per GroupName, created the first time that group is queued.
        /// </summary>
        private Dictionary<string, Queue<TaskDefinition>> qGroupSeq = new Dictionary<string, Queue<TaskDefinition>>();

        public RunTimeManager(INotificationProvider notificationProvider)
        {
            PendingTasks = new List<TaskDefinition>();
            ExecutingTasks = new List<TaskDefinition>();

            this.notificationProvider = notificationProvider;

            queueTimer = new Timer(QueueTimer, this, 0, 100);
        }

        public ICollection<TaskDefinition> ExecutingTasks { get; private set; }

        public ICollection<TaskDefinition> PendingTasks { get; private set; }

        /// <summary>
        /// Clears only the tracking lists: queued items stay in their queues and still start later,
        /// and work already running continues.
        /// </summary>
        public void EndAllTasks()
        {
            lock (queueLock)
            {
                PendingTasks.Clear();
                ExecutingTasks.Clear();
            }
        }

        public void QueueTask(TaskDefinition task)
        {
            lock (queueLock)
            {
                Queue<TaskDefinition> queue = null;

                switch (task.RunMode)
                {
                    case TaskRunMode.GlobalSequential:
                        queue = qGlobalSeq;
                        break;

                    case TaskRunMode.GlobalParallel:
                        queue = qGlobalParallel;
                        break;

                    case TaskRunMode.GroupSequential:
                        // GroupName is the dictionary key here, so group-sequential tasks need one
                        // set.
                        if (!qGroupSeq.ContainsKey(task.GroupName))
                            qGroupSeq.Add(task.GroupName, new Queue<TaskDefinition>());

                        queue = qGroupSeq[task.GroupName];
                        break;

                    default:
                        throw new ArgumentException("Unknown TaskRunMode", task.RunMode.ToString());
                }

                PendingTasks.Add(task);
                queue.Enqueue(task);
            }
        }

        /// <summary>
        /// The caller must hold queueLock, because the tracking lists change here without locking;
        /// QueueTimer, the caller, does.
        /// </summary>
        private void ExecuteTask(TaskDefinition taskDefinition)
        {
            PendingTasks.Remove(taskDefinition);
            ExecutingTasks.Add(taskDefinition);

            var executor = Activator.CreateInstance(taskDefinition.ExecutorType) as ITaskExecutor;

            bool result = true;
            string message = null;

            // Executor exceptions become a failed result carrying their message, so the
            // continuation always reports an outcome.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    result = executor.RunTask(taskDefinition.TaskType, taskDefinition.CustomData);
                }
                catch (Exception e)
                {
                    result = false;
                    message = e.Message;
                }
            })
                .ContinueWith(t =>
                {
                    lock (queueLock)
                    {
                        ExecutingTasks.Remove(taskDefinition);
                    }
                    // Handlers run after the lock has been released.
                    notificationProvider.RunComplete(new TaskRunResult {Success = result, TaskDefinition = taskDefinition,
                        Message = message});
                });
        }

        private static void QueueTimer(object state)
        {
            var taskManager = state as RunTimeManager;

            lock (taskManager.queueLock)
            {
                // The parallel queue is drained completely on each tick.
                while (taskManager.qGlobalParallel.Count > 0)
                    taskManager.ExecuteTask(taskManager.qGlobalParallel.Dequeue());

                // One global-sequential start per tick, and only while none is executing: with A
                // and B queued, A starts, and B starts on the first tick after A's continuation
                // removes A.
                if (taskManager.qGlobalSeq.Count > 0)
                    if (!taskManager.ExecutingTasks.Any(a => a.RunMode == TaskRunMode.GlobalSequential))
                        taskManager.ExecuteTask(taskManager.qGlobalSeq.Dequeue());

                // The same rule applies per group: a group's next task waits while any executing
                // task has that GroupName, whatever its run mode.
                foreach (var group in taskManager.qGroupSeq)
                    if (group.Value.Count > 0)
                        if (!taskManager.ExecutingTasks.Any(a => a.GroupName == group.Key))
                            taskManager.ExecuteTask(taskManager.qGroupSeq[group.Key].Dequeue());
            }
        }
    }
}
