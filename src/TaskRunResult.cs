/*
 * Outcome of one run: its definition, a success flag and any exception message.
 */
namespace ZENVAFEN.CronTaskScheduler
{
    public class TaskRunResult
    {
        public TaskDefinition TaskDefinition { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
