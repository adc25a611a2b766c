/*
 * Describes one task: its identity, the type to run, its executor, run mode, group and the data
 * passed to each run.
 */
using System;
using System.Collections.Generic;

namespace ZENVAFEN.CronTaskScheduler
{
    public class TaskDefinition
    {
        public TaskDefinition()
        {
            // Starts non-null, so executors receive an empty dictionary unless it is replaced.
            CustomData = new Dictionary<string, object>();
        }

        public string UniqueID { get; set; }

        public string TaskName { get; set; }

        public string GroupName { get; set; }

        public Type TaskType { get; set; }

        public Type ExecutorType { get; set; }

        public TaskRunMode RunMode { get; set; }

        public Dictionary<string, object> CustomData { get; set; }
    }
}
