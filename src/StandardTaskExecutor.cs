/*
 * Creates a fresh instance of the task type through its parameterless constructor and returns its
 * Execute result.
 */
using System;
using System.Collections.Generic;

namespace ZENVAFEN.CronTaskScheduler
{
    public class StandardTaskExecutor : ITaskExecutor
    {
        public bool RunTask(Type taskType, Dictionary<string, object> customData = null)
        {
            var task = Activator.CreateInstance(taskType) as StandardTask;

            return task.Execute(customData);
        }
    }
}
