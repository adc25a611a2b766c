/*
 * Tests for ScheduleManager, each with its own repository, provider and manager. Runs finish on
 * other threads, so each test starts them with RunNow or Start and polls with WaitUntil until
 * GetRunCount reaches the expected total. The checks cover definition validation, cron matching
 * and next-time calculation, lookup by UniqueID or name, and run modes. They also cover run
 * counts, completion results, per-run executors and stopping. The run-mode tests read peak
 * concurrency from SlowTask's static counters, which are cleared before each use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NCrontab;
using Xunit;

// NotificationProvider's handlers are static, so every manager hears every completion: tests that
// count runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENVAFEN.CronTaskScheduler.Tests
{
    public class ScheduleManagerTests
    {
        private MemoryTaskRepository repository = new MemoryTaskRepository();
        private NotificationProvider notificationProvider = new NotificationProvider();
        private ScheduleManager manager;

        /// <summary>
        /// xUnit builds a new instance of this class for every test, so the fields above start
        /// empty for each test.
        /// </summary>
        public ScheduleManagerTests()
        {
            // The host's choice: lets parallel tasks start at once on a small machine.
            ThreadPool.SetMinThreads(16, 16);

            manager = new ScheduleManager(repository, new RunTimeManager(notificationProvider), notificationProvider);
        }

        [Fact]
        public void AddTaskDefinitionFillsUniqueIdAndExecutor()
        {
            // The test expects UniqueID to default to TaskName and ExecutorType to default to
            // StandardTaskExecutor for a StandardTask subclass.
            var def = manager.AddTaskDefinition(new TaskDefinition {TaskName = "Ok", TaskType = typeof (OkTask)});

            Assert.Equal("Ok", def.UniqueID);
            Assert.Equal(typeof (StandardTaskExecutor), def.ExecutorType);
            Assert.Contains(def, repository.AllTaskDefinitions);
        }

        [Fact]
        public void AddTaskDefinitionRejectsIncompleteAndRepeatedDefinitions()
        {
            manager.AddTaskDefinition(new TaskDefinition {TaskName = "Ok", TaskType = typeof (OkTask)});

            Assert.Equal("Property cannot be null: TaskName",
                Assert.Throws<Exception>(() => manager.AddTaskDefinition(new TaskDefinition {TaskType = typeof (OkTask)})).Message);
            Assert.Equal("Property cannot be null: TaskType",
                Assert.Throws<Exception>(() => manager.AddTaskDefinition(new TaskDefinition {TaskName = "A"})).Message);
            // typeof(string) is not a StandardTask, so no executor is filled in and the check
            // reports ExecutorType as missing.
            Assert.Equal("Property cannot be null: ExecutorType",
                Assert.Throws<Exception>(() => manager.AddTaskDefinition(new TaskDefinition {TaskName = "B", TaskType = typeof (string)})).Message);
            Assert.Throws<InvalidOperationException>(() => manager.AddTaskDefinition(new TaskDefinition {TaskName = "Ok", TaskType = typeof (FailTask)}));
            Assert.Throws<CrontabException>(() => manager.AddTaskDefinition("60 * * * *", new TaskDefinition {TaskName = "C", TaskType = typeof (OkTask)}));
            Assert.False(manager.TaskExists("C"));
        }

        [Fact]
        public void StartQueuesOnlyTasksWhoseExpressionMatchesTheMinute()
        {
            manager.AddTaskDefinition("* * * * *", new TaskDefinition {TaskName = "EveryMinute", TaskType = typeof (OkTask)});
            // The expression names the minute 30 minutes ahead: at 10:15 it is "45 * * * *", which
            // cannot come up during this test.
            manager.AddTaskDefinition(DateTime.Now.AddMinutes(30).Minute + " * * * *",
                new TaskDefinition {TaskName = "Later", TaskType = typeof (OkTask)});

            manager.Start();
            // A 75-second limit is longer than a minute, so a minute boundary is crossed whatever
            // second the test starts at.
            Assert.True(WaitUntil(() => manager.GetRunCount("EveryMinute") == 1, 75));
            // The extra second gives any further run time to show up before the totals are
            // checked.
            Thread.Sleep(1000);
            manager.Stop();

            Assert.Equal(0, manager.GetRunCount("Later"));
            Assert.Equal(1, manager.GetRunCount());
        }

        [Fact]
        public void GetNextScheduledTimeIsTheFirstMatchFromTheStartMinuteAndTheEarliestSchedule()
        {
            var start = new DateTime(2026, 12, 13, 10, 15, 42);

            // Start is 10:15:42; the next 03:00 falls on the following day.
            Assert.Equal(new DateTime(2026, 12, 14, 3, 0, 0), manager.GetNextScheduledTime(start, "0 3 * * *"));
            // 10:15:00 is earlier than the start's seconds yet still returned, so the search
            // includes the start's own minute.
            Assert.Equal(new DateTime(2026, 12, 13, 10, 15, 0), manager.GetNextScheduledTime(start, "15 10 * * *"));
            Assert.Equal(new DateTime(2026, 12, 13, 10, 21, 0), manager.GetNextScheduledTime(start, "*/7 * * * *"));
            Assert.Throws<CrontabException>(() => manager.GetNextScheduledTime(start, "every minute"));

            var def = manager.AddTaskDefinition("30 11 * * *", new TaskDefinition {TaskName = "Twice", TaskType = typeof (OkTask)});
            repository.Schedules[def].Add("45 10 * * *");
            var unscheduled = manager.AddTaskDefinition(new TaskDefinition {TaskName = "Never", TaskType = typeof (OkTask)});

            Assert.Equal(new DateTime(2026, 12, 13, 10, 45, 0), manager.GetNextScheduledTime(start, def));
            Assert.Null(manager.GetNextScheduledTime(start, unscheduled));
        }

        [Fact]
        public void RunNowRunsATaskByNameOrDefinition()
        {
            manager.AddTaskDefinition(new TaskDefinition {TaskName = "Ok", TaskType = typeof (OkTask)});
            var unregistered = new TaskDefinition {TaskName = "Extra", TaskType = typeof (OkTask), ExecutorType = typeof (StandardTaskExecutor)};

            manager.RunNow("Ok");
            manager.RunNow(unregistered);

            Assert.True(WaitUntil(() => manager.GetRunCount() == 2));
            Assert.Equal(1, manager.GetRunCount("Ok"));
            Assert.Equal(1, repository.RunStats[unregistered].RunCount);
        }

        [Fact]
        public void RunNowPrefersUniqueIdThenAUniqueNameElseThrows()
        {
            manager.AddTaskDefinition(new TaskDefinition {UniqueID = "first", TaskName = "Same", TaskType = typeof (OkTask)});
            manager.AddTaskDefinition(new TaskDefinition {UniqueID = "Same", TaskName = "Other", TaskType = typeof (OkTask)});
            manager.AddTaskDefinition(new TaskDefinition {UniqueID = "third", TaskName = "Other", TaskType = typeof (OkTask)});

            // "Same" is the UniqueID of the second definition and the TaskName of the first; the
            // asserts expect the UniqueID match to win.
            manager.RunNow("Same");
            Assert.True(WaitUntil(() => manager.GetRunCount() == 1));
            Assert.Equal(1, manager.GetRunCount("Same"));
            Assert.Equal(0, manager.GetRunCount("first"));

            // "Other" is the name of two definitions, so a name lookup is ambiguous and is
            // expected to throw, as it is for an unknown name.
            Assert.Throws<InvalidOperationException>(() => manager.RunNow("Other"));
            Assert.Throws<InvalidOperationException>(() => manager.RunNow("missing"));
        }

        [Fact]
        public void GlobalSequentialRunsOneAtATime()
        {
            // RunSlowTasks returns the most runs seen at once per key; under GlobalSequential the
            // "all" peak is 1.
            var most = RunSlowTasks(Slow("S1", TaskRunMode.GlobalSequential, null), Slow("S2", TaskRunMode.GlobalSequential, null),
                Slow("S3", TaskRunMode.GlobalSequential, null));

            Assert.Equal(1, most["all"]);
        }

        [Fact]
        public void GlobalParallelStartsAllAtOnce()
        {
            var most = RunSlowTasks(Slow("P1", TaskRunMode.GlobalParallel, null), Slow("P2", TaskRunMode.GlobalParallel, null),
                Slow("P3", TaskRunMode.GlobalParallel, null));

            // A peak of 3 relies on the minimum thread-pool size raised in the constructor, so all
            // three runs can start together.
            Assert.Equal(3, most["all"]);
        }

        [Fact]
        public void GroupSequentialRunsOneAtATimePerGroup()
        {
            var most = RunSlowTasks(Slow("A1", TaskRunMode.GroupSequential, "a"), Slow("A2", TaskRunMode.GroupSequential, "a"),
                Slow("B1", TaskRunMode.GroupSequential, "b"), Slow("B2", TaskRunMode.GroupSequential, "b"));

            Assert.Equal(1, most["a"]);
            Assert.Equal(1, most["b"]);
            // Each group stays at one run at a time, but the two groups overlap, so the overall
            // peak is 2.
            Assert.Equal(2, most["all"]);
        }

        [Fact]
        public void RunCountsCountSuccessesAndErrors()
        {
            manager.AddTaskDefinition(new TaskDefinition {TaskName = "Ok", TaskType = typeof (OkTask)});
            var fail = manager.AddTaskDefinition(new TaskDefinition {TaskName = "Fail", TaskType = typeof (FailTask)});
            var thrown = manager.AddTaskDefinition(new TaskDefinition {TaskName = "Throw", TaskType = typeof (ThrowTask)});

            manager.RunNow("Ok");
            manager.RunNow("Ok");
            manager.RunNow("Fail");
            manager.RunNow("Throw");

            Assert.True(WaitUntil(() => manager.GetRunCount() == 4));
            Assert.Equal(2, manager.GetRunCount("Ok"));
            // FailTask returns false and ThrowTask throws; both count as runs and as errors.
            Assert.Equal(1, repository.RunStats[fail].Error);
            Assert.Equal(1, repository.RunStats[thrown].Error);
        }

        [Fact]
        public void RunCompleteHandlerGetsSuccessAndMessage()
        {
            var results = new Dictionary<string, TaskRunResult>();
            notificationProvider.AddRunCompleteHandler(r =>
            {
                // Completions arrive on different threads, so writes to the shared dictionary are
                // locked.
                lock (results)
                {
                    results[r.TaskDefinition.TaskName] = r;
                }
            });
            manager.AddTaskDefinition(new TaskDefinition {TaskName = "Ok", TaskType = typeof (OkTask)});
            manager.AddTaskDefinition(new TaskDefinition {TaskName = "Throw", TaskType = typeof (ThrowTask)});

            manager.RunNow("Ok");
            manager.RunNow("Throw");

            Assert.True(WaitUntil(() => manager.GetRunCount() == 2));
            Assert.True(results["Ok"].Success);
            // A successful run is expected to carry no message.
            Assert.Null(results["Ok"].Message);
            Assert.False(results["Throw"].Success);
            Assert.Equal("boom", results["Throw"].Message);
        }

        [Fact]
        public void CustomExecutorIsCreatedPerRunWithTaskTypeAndCustomData()
        {
            // Runs is static and outlives each test, so it is emptied before counting.
            RecordingExecutor.Runs.Clear();
            var def = manager.AddTaskDefinition(new TaskDefinition
            {
                TaskName = "Custom", TaskType = typeof (Uri), ExecutorType = typeof (RecordingExecutor)
            });
            def.CustomData["path"] = "/tmp";

            manager.RunNow("Custom");
            manager.RunNow("Custom");

            Assert.True(WaitUntil(() => manager.GetRunCount() == 2));
            // Two distinct instances show that a new executor is created for each run.
            Assert.NotSame(RecordingExecutor.Runs[0], RecordingExecutor.Runs[1]);
            Assert.Equal(typeof (Uri), RecordingExecutor.Runs[0].TaskType);
            Assert.Equal("/tmp", RecordingExecutor.Runs[1].CustomData["path"]);
        }

        [Fact]
        public void StopWaitsForExecutingTasksUnlessForced()
        {
            manager.AddTaskDefinition(Slow("Slow", TaskRunMode.GlobalSequential, null));
            manager.Start();
            manager.RunNow("Slow");
            Assert.True(manager.HasPendingTasks());
            Assert.True(WaitUntil(() => manager.IsBusy()));
            Assert.False(manager.HasPendingTasks());

            manager.Stop();
            Assert.False(manager.IsBusy());

            manager.Start();
            manager.RunNow("Slow");
            Assert.True(WaitUntil(() => manager.IsBusy()));
            manager.Stop(true);
            Assert.False(manager.IsBusy());
            Assert.True(manager.GetRunCount() < 2);
            Assert.True(WaitUntil(() => manager.GetRunCount() == 2));
        }

        [Fact]
        public void TaskExistsAndClearAllTaskDefinitionsKeepRunCounts()
        {
            manager.AddTaskDefinition(new TaskDefinition {UniqueID = "id", TaskName = "Ok", TaskType = typeof (OkTask)});
            Assert.True(manager.TaskExists<OkTask>());
            Assert.False(manager.TaskExists<FailTask>());
            Assert.True(manager.TaskExists("Ok"));
            // The name lookup matches TaskName, not UniqueID.
            Assert.False(manager.TaskExists("id"));

            manager.RunNow("Ok");
            Assert.True(WaitUntil(() => manager.GetRunCount() == 1));
            manager.ClearAllTaskDefinitions();

            Assert.False(manager.TaskExists("Ok"));
            // Clearing definitions leaves the recorded run count in place.
            Assert.Equal(1, manager.GetRunCount());
        }

        /// <summary>
        /// Clears the peak table, registers and runs every definition by name, then waits until all
        /// runs are counted.
        /// </summary>
        private Dictionary<string, int> RunSlowTasks(params TaskDefinition[] defs)
        {
            SlowTask.MostAtOnce.Clear();
            foreach (var def in defs)
                manager.AddTaskDefinition(def);
            foreach (var def in defs)
                manager.RunNow(def.TaskName);

            Assert.True(WaitUntil(() => manager.GetRunCount() == defs.Length));
            return SlowTask.MostAtOnce;
        }

        private static TaskDefinition Slow(string name, TaskRunMode runMode, string groupName)
        {
            var def = new TaskDefinition {TaskName = name, TaskType = typeof (SlowTask), RunMode = runMode, GroupName = groupName};
            // Every run counts under "all", and grouped runs also count under their group, giving
            // both overall and per-group peaks.
            def.CustomData["keys"] = groupName == null ? new[] {"all"} : new[] {"all", groupName};
            return def;
        }

        /// <summary>
        /// Polls every 20 ms and returns false after the limit, so an assert on the result fails
        /// instead of hanging.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
