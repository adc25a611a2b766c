/*
 * Builds a scheduler from an in-memory repository, a run-time manager and one notification
 * provider, then registers three tasks, one of them with a cron expression. It starts the
 * scheduler and runs all three tasks at once, printing each result through a completion handler.
 * It polls until nothing is pending or executing, then prints per-task and total run counts and
 * stops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZENVAFEN.CronTaskScheduler;

namespace Example
{
    /// <summary>
    /// Greets whoever CustomData names.
    /// </summary>
    public class GreetTask : StandardTask
    {
        public override bool Execute(Dictionary<string, object> customData)
        {
            Console.WriteLine("Hello, " + customData["name"]);
            return true;
        }
    }

    /// <summary>
    /// Stands for a nightly clean-up.
    /// </summary>
    public class CleanUpTask : StandardTask
    {
        public override bool Execute(Dictionary<string, object> customData)
        {
            Console.WriteLine("Cleaning up");
            return true;
        }
    }

    /// <summary>
    /// Fails, to show an error result.
    /// </summary>
    public class BrokenTask : StandardTask
    {
        public override bool Execute(Dictionary<string, object> customData)
        {
            // The completion handler prints r.Message after "error "; the tests expect that
            // Message to carry the thrown exception's message.
            throw new InvalidOperationException("disk not found");
        }
    }

    public class Program
    {
        public static void Main()
        {
            var notificationProvider = new NotificationProvider();
            var manager = new ScheduleManager(new MemoryTaskRepository(), new RunTimeManager(notificationProvider),
                notificationProvider);

            var greet = new TaskDefinition {TaskName = "Greet", TaskType = typeof (GreetTask)};
            greet.CustomData["name"] = "world";
            manager.AddTaskDefinition(greet);
            // "0 3 * * *" matches 03:00 each day; Greet and Broken have no expression, so here
            // they run only through the RunNow calls below.
            manager.AddTaskDefinition("0 3 * * *", new TaskDefinition {TaskName = "CleanUp", TaskType = typeof (CleanUpTask)});
            manager.AddTaskDefinition(new TaskDefinition {TaskName = "Broken", TaskType = typeof (BrokenTask)});

            notificationProvider.AddRunCompleteHandler(r => Console.WriteLine(r.TaskDefinition.TaskName + ": " +
                (r.Success ? "success" : "error " + r.Message)));

            manager.Start();
            manager.RunNow("Greet");
            manager.RunNow("CleanUp");
            manager.RunNow("Broken");

            // Both checks are needed: the tests show HasPendingTasks true right after RunNow and
            // false once IsBusy turns true, so a run is covered while it is queued and while it
            // executes.
            while (manager.HasPendingTasks() || manager.IsBusy())
                Thread.Sleep(100);
            // The counts are kept by a handler that runs just after IsBusy turns false.
            Thread.Sleep(100);

            foreach (var name in new[] {"Greet", "CleanUp", "Broken"})
                Console.WriteLine(name + " ran " + manager.GetRunCount(name) + " time(s)");
            // The total includes Broken, because the tests expect a thrown task to be counted as a
            // run with an error.
            Console.WriteLine("In all: " + manager.GetRunCount());

            // The tests expect Stop without an argument to wait for tasks still executing.
            manager.Stop();
        }
    }
}
