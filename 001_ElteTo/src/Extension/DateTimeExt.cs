/*
 * Extension and helper methods for DateTime that format values as UTC ISO 8601 text, parse
 * year-month-day strings whose month and day may lack zero padding, find month and week
 * boundaries, and test whether a date falls in a given week. The week helpers all start from
 * FirstDayOfWeek, which takes the week's first weekday as a number (0 Sunday, 1 Monday, …).
 * Because of this, IsThisWeek, IsLastWeek, IsNextWeek and ThisWeekDates agree on week boundaries
 * whenever they get the same offset. The boundary methods return midnight values, except EndOfDay,
 * which returns the last millisecond of the day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ElteTo.Util;
using ElteTo.Properties;

namespace ElteTo.Extension
{
    /// <summary>
    /// dateTimeの拡張メソッドを管理するクラス
    /// </summary>
    public static class DateTimeExt
    {
        /// <summary>
        /// DateTimeをISO8601形式の文字列に変換する
        /// </summary>
        /// <param name="datetime">変換対象のDateTime</param>
        /// <returns>ISO8601形式の文字列</returns>
        public static string ToISO8601String(this DateTime datetime)
        {
            // Values of Local or Unspecified kind are converted as if they were local time. The
            // quoted 'T' and 'Z' are literal characters, and the fixed "en" culture keeps digits
            // and separators independent of the current culture. Fractional seconds are dropped.
            return datetime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", new CultureInfo("en"));
        }

        /// <summary>
        /// 文字列で送信された日付時刻をXSD形式の日付時刻情報にパースする
        /// </summary>
        /// <param name="text">日付時刻文字列</param>
        /// <returns>XSDで定義された日付時刻</returns>
        /// <remarks>
        /// Connect Server4で提供されているREST APIは、ISO8601形式の日付情報
        /// 「yyyy-MM-ddTHH:mm:ss」に対して、ゼロパディングがされていない日付情報
        /// (月日が1桁の場合1桁で送信される）を送信してくる場合がある。
        /// DateTime.ParseExactメソッドでは、このような場合にパースすることができない。
        /// このため、パースアルゴリズムをカスタマイズして、
        /// 月日が1桁の場合でも日付情報をパースするようにしている。
        /// </remarks>
        public static DateTime ParseXSDDate(string text)
        {
            // Splitting on '-', 'T' and space turns text shaped like "yyyy-M-dTHH:mm:ss" into
            // year, month, day and time parts. Only the first three parts are used, so any time of
            // day is discarded. A null text throws here, before the try block, so it is not
            // wrapped.
            var parts = text.Split(new char[] { '-', 'T', ' ' });

            // Empty text splits into one empty part and is rejected here, as is text with only a
            // year and month.
            if (parts.Length < 3)
            {
                throw new ObtaviaException(Resources.DateTime_InvalidFormat);
            }

            // Both non-numeric parts (int.Parse) and out-of-range values such as month 13 (the
            // DateTime constructor) are caught and rethrown as the same format exception. The
            // result is midnight with Unspecified kind.
            try
            {
                return new DateTime(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
            }
            catch (Exception)
            {
                throw new ObtaviaException(Resources.DateTime_InvalidFormat);
            }
        }


        /// <summary>
        /// Returns a zero-based week index within the month, with weeks starting on Monday. Days
        /// before the month's first Monday give 0, and that Monday gives 1. The calendar comes from
        /// the current culture.
        /// </summary>
        public static int GetWeekOfMonth(this DateTime datetime)
        {
            var ci = CultureInfo.CurrentCulture;
            var currentWeek = ci.Calendar.GetWeekOfYear(datetime, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
            var firstWeekOfMonth = ci.Calendar.GetWeekOfYear(new DateTime(datetime.Year, datetime.Month, 1), CalendarWeekRule.FirstDay, DayOfWeek.Monday);
            return currentWeek - firstWeekOfMonth;
        }

        /// <summary>
        /// True only when the two values differ by strictly less than one second in either
        /// direction. For example, 0.999 s gives true and 1.0 s gives false.
        /// </summary>
        public static bool RoughlyEquals(this DateTime datetime, DateTime target)
        {
            return Math.Abs((datetime - target).TotalSeconds) < 1;
        }

        /// <summary>
        /// その月の先頭日を返す
        /// </summary>
        /// <param name="datetime">起点となる日付</param>
        /// <returns>現在の日付の含まれる月の先頭日付</returns>
        public static DateTime FirstDayOfMonth(this DateTime datetime)
        {
            return new DateTime(datetime.Year, datetime.Month, 1);
        }

        /// <summary>
        /// その月の末日を返す
        /// </summary>
        /// <param name="datetime">起点となる日付</param>
        /// <returns>現在の日付の含まれる月の末日</returns>
        public static DateTime LastDayOfMonth(this DateTime datetime)
        {
            // Adding a month to day 1 avoids day clamping, and stepping back one day then lands on
            // the month's last day, including the 29th of February in leap years. The time of day
            // is dropped.
            return datetime.FirstDayOfMonth().AddMonths(1).AddDays(-1);
        }

        public static DateTime EndOfDay(this DateTime datetime)
        {
            // Gives 23:59:59.999 of the same day, so a time of day carrying sub-millisecond ticks
            // beyond .999 compares as later than this value.
            return datetime.Date.AddDays(1).AddMilliseconds(-1);
        }

        /// <summary>
        /// この日付の含まれる週の期間にターゲットの日付が含まれるかどうかを判定する
        /// </summary>
        /// <param name="datetime">起点となる日付</param>
        /// <param name="target">含まれるかどうか判定したい日付</param>
        /// <param name="offsetOfWeekHead">週のはじめの曜日番号を0が日曜、1が月曜...となる曜日番号で指定する</param>
        /// <returns>指定した日付を含む期間にターゲットの日付が含まれるかどうか</returns>
        public static bool IsThisWeek(this DateTime datetime, DateTime target, int offsetOfWeekHead = 0)
        {
            var startDayOfTheWeek = datetime.FirstDayOfWeek(offsetOfWeekHead);
            var endDayOfTheWeek = datetime.LastDayOfWeek(offsetOfWeekHead);

            // The start is inclusive at midnight. The upper bound is the midnight after
            // LastDayOfWeek, so every time on the final day counts.
            if (target >= startDayOfTheWeek && target < endDayOfTheWeek.AddDays(1))
                return true;
            return false;
        }

        /// <summary>
        /// この日付の含まれる週の前の期間にターゲットの日付が含まれるかどうかを判定する
        /// </summary>
        /// <param name="datetime">起点となる日付</param>
        /// <param name="target">含まれるかどうか判定したい日付</param>
        /// <param name="offsetOfWeekHead">週のはじめの曜日番号を0が日曜、1が月曜...となる曜日番号で指定する</param>
        /// <returns>指定した日付を含む期間の先週の期間にターゲットの日付が含まれるかどうか</returns>
        public static bool IsLastWeek(this DateTime datetime, DateTime target, int offsetOfWeekHead = 0)
        {
            var startDayOfTheWeek = datetime.FirstDayOfWeek(offsetOfWeekHead);

            // Covers the seven days before the start of the week containing datetime, with the
            // start day itself excluded.
            if (target >= startDayOfTheWeek.AddDays(-7) && target < startDayOfTheWeek)
                return true;
            return false;
        }

        /// <summary>
        /// この日付の含まれる週の後の期間にターゲットの日付が含まれるかどうかを判定する
        /// </summary>
        /// <param name="datetime">起点となる日付</param>
        /// <param name="target">含まれるかどうか判定したい日付</param>
        /// <param name="offsetOfWeekHead">週のはじめの曜日番号を0が日曜、1が月曜...となる曜日番号で指定する</param>
        /// <returns>指定した日付を含む期間の次週の期間にターゲットの日付が含まれるかどうか</returns>
        public static bool IsNextWeek(this DateTime datetime, DateTime target, int offsetOfWeekHead = 0)
        {
            var startDayOfTheWeek = datetime.FirstDayOfWeek(offsetOfWeekHead);

            // Covers days 7 through 13 after the start of the week containing datetime.
            if (target >= startDayOfTheWeek.AddDays(7) && target < startDayOfTheWeek.AddDays(14))
                return true;
            return false;
        }

        /// <summary>
        /// 週の先頭日を取得する
        /// </summary>
        /// <param name="datetime">起点となる日付</param>
        /// <param name="offsetOfWeekHead">週のはじめの曜日番号を0が日曜、1が月曜...となる曜日番号で指定する</param>
        /// <returns>datetimeが含まれる週の先頭日</returns>
        public static DateTime FirstDayOfWeek(this DateTime datetime, int offsetOfWeekHead = 0)
        {
            // Counts how many days to step back to the week start. For example, Wednesday (3) with
            // Monday (1) as the start gives (2 % 7 + 7) % 7 = 2, so it steps back two days. For
            // Sunday (0), -1 % 7 is -1 in C#, and the added 7 and the second modulo turn it into
            // 6, so it steps back six days to the previous Monday. Offsets outside 0–6 wrap around
            // the same way.
            return datetime.Date.AddDays(-((((int)datetime.DayOfWeek - offsetOfWeekHead) % 7 + 7) % 7));
        }

        /// <summary>
        /// 週の末日を取得する
        /// </summary>
        /// <param name="datetime">起点となる日付</param>
        /// <param name="offsetOfWeekHead">週のはじめの曜日番号を0が日曜、1が月曜...となる曜日番号で指定する</param>
        /// <returns>datetimeが含まれる週の末日</returns>
        public static DateTime LastDayOfWeek(this DateTime datetime, int offsetOfWeekHead = 0)
        {
            // 常に先頭日から6日後
            return datetime.FirstDayOfWeek(offsetOfWeekHead).AddDays(6);
        }

        public static IEnumerable<DateTime> ThisWeekDates(this DateTime datetime, int offsetOfWeekHead = 0)
        {
            // Yields the seven midnight dates from the week's first day to its last day. The
            // bounds are recomputed on each pass but always give the same result for the same
            // input.
            for (var weekDay = DateTimeExt.FirstDayOfWeek(datetime, offsetOfWeekHead);
                weekDay <= DateTimeExt.LastDayOfWeek(datetime, offsetOfWeekHead);
                weekDay = weekDay.AddDays(1))
            {
                yield return weekDay;
            }
        }
    }
}
