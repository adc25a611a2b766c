/*
 * Holds a single task run time.
 */
using System;

namespace ZENVAFEN.CronTaskScheduler
{
    public class TaskRun
    {
        public DateTime RunTime { get; set; }
    }
}
