/*
 * Truncates a DateTime to the whole minute, dropping seconds and fractions, so times compare per
 * minute.
 */
using System;

namespace ZENVAFEN.CronTaskScheduler
{
    public static class Extensions
    {
        public static DateTime ToTheMinute(this DateTime value)
        {
            return new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0);
        }
    }
}
