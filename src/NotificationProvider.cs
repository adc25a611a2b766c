/*
 * Keeps a list of completion callbacks and calls each one, in registration order, when a task run
 * finishes.
 */
using System;
using System.Collections.Generic;

namespace ZENVAFEN.CronTaskScheduler
{
    public class NotificationProvider : INotificationProvider
    {
        /// <summary>
        /// Static, so every instance shares the same handlers, and a handler registered through any
        /// instance sees all results.
        /// </summary>
        private static List<Action<TaskRunResult>> runCompleteHandlers = new List<Action<TaskRunResult>>();
        private static object handlerLock = new object();

        public void AddRunCompleteHandler(Action<TaskRunResult> handler)
        {
            lock (handlerLock)
            {
                runCompleteHandlers.Add(handler);
            }
        }


        public void RunComplete(TaskRunResult result)
        {
            runCompleteHandlers.ForEach(h => h.Invoke(result));
        }
    }
}
