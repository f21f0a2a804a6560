/*
 * Models an inclusive span of calendar days whose bounds are stored cut to midnight, with tests
 * for whether dates fall in it, widening by whole months, and listing of its days. AllDays yields
 * every date from From through To. ContainDailyDates narrows that list to another range, and the
 * weekly, monthly, week-of-month and weekday helpers filter its result further. Span and Days
 * measure from From to the end of To's day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElteTo.Extension;

namespace ElteTo.Util
{
    public class DateRange
    {
        private DateTime _from;
        private DateTime _to;

        
        /// <summary>
        /// With From at DateTime.MinValue, HasRange reports false for this range.
        /// </summary>
        public DateRange()
        {
            From = DateTime.MinValue;
            To = DateTime.MaxValue;
        }

        
        public DateRange(DateTime from, DateTime to)	
        {
            From = from;
            To = to;
        }

        
        public DateTime From
        {
            get
            {
                return _from;
            }
            set
            {
                // Drops the time part so bounds compare as whole days, e.g. 14:30 on a date is
                // stored as that date's midnight.
                _from = value.Date;
            }
        }
        
        
        public DateTime To
        {
            get
            {
                return _to;
            }
            set
            {
                _to = value.Date;
            }
        }
        
        
        public static bool operator ==(DateRange r1, DateRange r2)
        {
            // Casting to object keeps these null checks from calling this operator again.
            if ((object)r1 == null && (object)r2 == null)
                return true;
            if ((object)r1 == null || (object)r2 == null)
                return false;
            if (r1.From == r2.From)
                return r1.To == r2.To;
            return false;
        }

        
        public static bool operator !=(DateRange r1, DateRange r2)
        {
            return !(r1 == r2);
        }

        
        public bool Contain(DateTime date)
        {
            return date.Date >= From && date.Date <= To;
        }

        
        /// <summary>
        /// Overlap test: true when start lies inside, end lies inside, or start is before From and
        /// end is after To.
        /// </summary>
        public bool Contain(DateTime start, DateTime end)
        {
            if (start >= From && start.Date <= To)
                return true;
            else if (end >= From && end.Date <= To)
                return true;
            else if (start < From && end.Date > To)
                return true;
            else
                return false;
        }

        public void ExtendBefore(int month)
        {
            // AddMonths clamps to the target month's last day, so 31 March minus one month lands
            // on the end of February.
            From = From.AddMonths(-month);
        }
        
        
        public void ExtendAfter(int month)
        {
            To = To.AddMonths(month);
        }

        public IEnumerable<DateTime> ContainWeekOfMonthDates(DateRange range, int weekOfMonth, int dayOfWeek)
        {
            // dayOfWeek follows DayOfWeek numbering, where Sunday is 0 and Saturday is 6.
            return ContainDailyDates(range).Where(d => d.GetWeekOfMonth() == weekOfMonth && (int)d.DayOfWeek == dayOfWeek);
        }
        
        public IEnumerable<DateTime> ContainWeeklyDates(DateRange range, int dayOfWeek)
        {
            return ContainDailyDates(range).Where(d => (int)d.DayOfWeek == dayOfWeek);
        }
        
        public IEnumerable<DateTime> ContainMonthlyDates(DateRange range, int dayOfMonth)
        {
            return ContainDailyDates(range).Where(d => d.Day == dayOfMonth);
        }
        
        public IEnumerable<DateTime> ContainWeekDayDates(DateRange range)
        {
            return ContainDailyDates(range).Where(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday);
        }

        
        public IEnumerable<DateTime> ContainDailyDates(DateRange range)
        {
            // A bound of DateTime.MinValue in range falls back to this range's own bound; because
            // the filter runs over AllDays, the result never leaves this range.
            var from = range.From != DateTime.MinValue ? range.From : From;
            var to = range.To != DateTime.MinValue ? range.To : To;
            return AllDays.Where(d => (d.Date >= from.Date && d.Date <= to.Date));
        }

        
        public bool HasRange
        {
            get
            {
                // True only when From and To are both neither DateTime.MinValue nor
                // DateTime.MaxValue.
                if (From != DateTime.MinValue)
                {
                    if (From != DateTime.MaxValue)
                    {
                        if (To != DateTime.MaxValue)
                        {
                            return To != DateTime.MinValue;
                        }
                    }
                }
                return false;
            }
        }
        
        public TimeSpan Span
        {
            get
            {
                // Ends at To.EndOfDay() rather than To's midnight, so the last day counts toward
                // the span.
                return To.EndOfDay() - From; 
            }
        }
        
        
        public int Days
        {
            get
            {
                // Gives whole days only; any part of a day left over is dropped.
                return Span.Days;
            }
        }
        
        
        public IEnumerable<DateTime> AllDays
        {
            get
            {
                // Lazy: dates are produced afresh each time the sequence is enumerated.
                for (var d = From.Date; d <= To.Date; d = d.AddDays(1))
                    yield return d;
            }
        }
    }
}
