/*
 * Per-definition counts of successful and failed runs plus the last run time; RunCount is their
 * sum.
 */
using System;

namespace ZENVAFEN.CronTaskScheduler
{
    public class RunStat
    {
        public int Success { get; set; }
        public int Error { get; set; }
        public DateTime? LastRunTime { get; set; }
        public int RunCount { get { return Success + Error; } }
    }
}
