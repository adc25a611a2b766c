/*
 * Base for tasks run by StandardTaskExecutor; the returned bool marks success or failure.
 */
using System.Collections.Generic;

namespace ZENVAFEN.CronTaskScheduler
{
    public abstract class StandardTask
    {
        public abstract bool Execute(Dictionary<string, object> customData);
    }
}
