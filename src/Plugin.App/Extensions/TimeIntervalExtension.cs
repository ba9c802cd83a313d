/*
 * Decides whether the current local time falls inside one of today's time windows in a weekly
 * schedule.
 */
using Clients.Ixtano.Models;
using System;
using System.Collections.Generic;

namespace Plugin.App.Extensions
{
    internal static class TimeIntervalExtension
    {
        public static bool AcceptFiscalChequeToday(this TimeInterval timeInterval)
        {
            if (timeInterval is null)
                return false;
            var now = DateTime.Now;

            // Only the list for today's day of week is checked. A null interval, or an empty or
            // null list, gives false.
            if (now.DayOfWeek == DayOfWeek.Monday && timeInterval.Monday.ParseTimeRange(now))
                return true;

            if (now.DayOfWeek == DayOfWeek.Tuesday && timeInterval.Tuesday.ParseTimeRange(now))
                return true;

            if (now.DayOfWeek == DayOfWeek.Wednesday && timeInterval.Wednesday.ParseTimeRange(now))
                return true;

            if (now.DayOfWeek == DayOfWeek.Thursday && timeInterval.Thursday.ParseTimeRange(now))
                return true;

            if (now.DayOfWeek == DayOfWeek.Friday && timeInterval.Friday.ParseTimeRange(now))
                return true;

            if (now.DayOfWeek == DayOfWeek.Saturday && timeInterval.Saturday.ParseTimeRange(now))
                return true;

            if (now.DayOfWeek == DayOfWeek.Sunday && timeInterval.Sunday.ParseTimeRange(now))
                return true;

            return false;
        }

        /// <summary>
        /// Each entry is read as from-to times split on a hyphen. Entries without exactly one
        /// hyphen are skipped, and a time DateTime.Parse cannot read throws. Bounds are exclusive
        /// and a window crossing midnight never matches: with 00:01-23:59, 12:00 matches but
        /// 00:01:00 and 23:59:30 do not.
        /// </summary>
        static bool ParseTimeRange(this List<string> IntervalList, DateTime date)
        {
            if (IntervalList is null || IntervalList.Count == 0)
                return false;

            foreach (var interval in IntervalList)
            {
                var split = interval.Split('-');
                if (split.Length == 2)
                {
                    var fromTime = DateTime.Parse(split[0]).TimeOfDay;
                    var toTime = DateTime.Parse(split[1]).TimeOfDay;

                    if (date.TimeOfDay > fromTime && date.TimeOfDay < toTime)
                        return true; //match
                }
            }

            return false;
        }
    }
}
