using System;

namespace Common.Utilities
{
    public static class DateTools
    {
        /// <summary>The date the given number of calendar days away, at the same time of day.</summary>
        public static DateTime AddDaysKeepTimeOfDay(DateTime date, int days)
        {
            return DateTime.SpecifyKind(date.Date.AddDays(days) + date.TimeOfDay, date.Kind);
        }

        /// <summary>Calendar days from "from" to "to": negative when "to" is an earlier day.</summary>
        public static int GetDateDifferenceInDays(DateTime from, DateTime to)
        {
            return (int)(to.Date - from.Date).TotalDays;
        }
    }
}
