/*
 * Task and executor doubles for the scheduler tests: three tasks that succeed, return false or
 * throw. SlowTask measures how many runs overlap, using static counters guarded by one lock.
 * RecordingExecutor stores what each instance received in a static list. This static state
 * persists across tests, so tests clear MostAtOnce and Runs before using them.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZENVAFEN.CronTaskScheduler.Tests
{
    /// <summary>
    /// Succeeds.
    /// </summary>
    public class OkTask : StandardTask
    {
        public override bool Execute(Dictionary<string, object> customData)
        {
            return true;
        }
    }

    /// <summary>
    /// Reports failure.
    /// </summary>
    public class FailTask : StandardTask
    {
        public override bool Execute(Dictionary<string, object> customData)
        {
            return false;
        }
    }

    /// <summary>
    /// Throws.
    /// </summary>
    public class ThrowTask : StandardTask
    {
        public override bool Execute(Dictionary<string, object> customData)
        {
            throw new InvalidOperationException("boom");
        }
    }

    /// <summary>
    /// Runs for 400 ms and records, for each key in CustomData["keys"], the most runs at once.
    /// </summary>
    public class SlowTask : StandardTask
    {
        /// <summary>
        /// Holds the current number of runs per key, while MostAtOnce holds the highest value it
        /// has reached; both change only under countLock.
        /// </summary>
        private static Dictionary<string, int> running = new Dictionary<string, int>();
        private static object countLock = new object();

        public static Dictionary<string, int> MostAtOnce = new Dictionary<string, int>();

        public override bool Execute(Dictionary<string, object> customData)
        {
            var keys = (string[]) customData["keys"];
            Count(keys, 1);
            // 400 ms is long enough for runs started together to overlap.
            Thread.Sleep(400);
            Count(keys, -1);
            return true;
        }

        private static void Count(string[] keys, int change)
        {
            lock (countLock)
            {
                foreach (var key in keys)
                {
                    // Two runs in group "a": the first takes it from 0 to 1 (peak 1), the second
                    // from 1 to 2 (peak 2), and later decrements leave the peak at 2.
                    int now = (running.ContainsKey(key) ? running[key] : 0) + change;
                    running[key] = now;
                    MostAtOnce[key] = Math.Max(now, MostAtOnce.ContainsKey(key) ? MostAtOnce[key] : 0);
                }
            }
        }
    }

    /// <summary>
    /// Records each instance and what it was handed.
    /// </summary>
    public class RecordingExecutor : ITaskExecutor
    {
        public static List<RecordingExecutor> Runs = new List<RecordingExecutor>();

        public Type TaskType;
        public Dictionary<string, object> CustomData;

        /// <summary>
        /// Keeps the arguments on this instance and appends it under a lock, since parallel runs
        /// may add at once; returning true reports success.
        /// </summary>
        public bool RunTask(Type taskType, Dictionary<string, object> customData = null)
        {
            TaskType = taskType;
            CustomData = customData;
            lock (Runs)
            {
                Runs.Add(this);
            }
            return true;
        }
    }
}
