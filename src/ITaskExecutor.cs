/*
 * Runs one task of the given type and returns whether it succeeded.
 */
using System;
using System.Collections.Generic;

namespace ZENVAFEN.CronTaskScheduler
{
    public interface ITaskExecutor
    {
        bool RunTask(Type taskType, Dictionary<string, object> customData = null);
    }
}
