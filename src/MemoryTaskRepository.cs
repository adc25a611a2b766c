/*
 * Keeps task definitions, run statistics and schedules in plain in-process collections, each
 * created once in the constructor. Each property hands out the live collection, so callers such as
 * ScheduleManager change the stored state directly, and nothing survives the process.
 */
using System.Collections.Generic;

namespace ZENVAFEN.CronTaskScheduler
{
    public class MemoryTaskRepository : ITaskRepository
    {
        private List<TaskDefinition> taskDefinitions;
        private Dictionary<TaskDefinition, RunStat> runStats;
        /// <summary>
        /// These dictionaries key on TaskDefinition instances, which compare by reference because
        /// that class overrides no equality.
        /// </summary>
        private Dictionary<TaskDefinition, List<string>> schedules;

        public MemoryTaskRepository()
        {
            taskDefinitions = new List<TaskDefinition>();
            runStats = new Dictionary<TaskDefinition, RunStat>();
            schedules = new Dictionary<TaskDefinition, List<string>>();
        }

        public List<TaskDefinition> AllTaskDefinitions
        {
            get { return taskDefinitions; }
        }

        public Dictionary<TaskDefinition, RunStat> RunStats
        {
            get { return runStats; }
        }

        public Dictionary<TaskDefinition, List<string>> Schedules
        {
            get { return schedules; }
        }
    }
}
