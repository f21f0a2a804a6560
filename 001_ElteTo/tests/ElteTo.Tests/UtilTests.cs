/*
 * Checks the date utilities: how DateRange expands each repeat type within a repeat term, the week
 * helpers, and XSD date parsing with its localized error. It also checks how SoapServiceResult
 * reads success, SOAP faults in two shapes and plain HTTP errors, and that ReportError and
 * RevokeError reach ConnectionError subscribers with their sender.
 */
using System;
using System.Linq;
using System.Net;
using ElteTo.Extension;
using ElteTo.Model;
using ElteTo.Properties;
using ElteTo.Service;
using ElteTo.Service.SOAPConnector;
using ElteTo.Util;
using Xunit;

namespace ElteTo.Tests
{
    public class UtilTests
    {
        /// <summary>
        /// The month and year are fixed, so the weekday of each expected day stays the same.
        /// </summary>
        static DateTime Dec(int day) => new DateTime(2026, 12, day);

        /// <summary>
        /// Reduces results to day-of-month numbers so expectations stay short.
        /// </summary>
        static int[] Days(System.Collections.Generic.IEnumerable<DateTime> dates) => dates.Select(d => d.Day).ToArray();

        [Fact]
        public void DateRangeExpandsEveryRepeatTypeWithinTheRepeatTerm()
        {
            // The receiver is the requested range, here the whole month up to 23:00 on its last
            // day; the argument is the repeat term.
            var requested = new DateRange(Dec(1), Dec(31).AddHours(23));
            // A default DateRange bounds nothing: the weekly expansion with it yields every
            // Tuesday of the month.
            var whole = new DateRange();

            Assert.Equal(new[] { 10, 11, 12 }, Days(requested.ContainDailyDates(new DateRange(Dec(10), Dec(12)))));
            // Day 1 is a Tuesday, so days 5 and 6 are Saturday and Sunday and drop out of the
            // weekday expansion, leaving 4, 7 and 8.
            Assert.Equal(new[] { 4, 7, 8 }, Days(requested.ContainWeekDayDates(new DateRange(Dec(4), Dec(8)))));
            Assert.Equal(new[] { 1, 8, 15, 22, 29 }, Days(requested.ContainWeeklyDates(whole, (int)DayOfWeek.Tuesday)));
            // A term starting on day 10 cuts off the Tuesdays on days 1 and 8.
            Assert.Equal(new[] { 15, 22, 29 }, Days(requested.ContainWeeklyDates(new DateRange(Dec(10), DateTime.MaxValue), (int)DayOfWeek.Tuesday)));
            Assert.Equal(new[] { 25 }, Days(requested.ContainMonthlyDates(whole, 25)));
            // The week-of-month index is zero-based: 0 gives the first Tuesday (day 1), 1 the
            // second (8), and 4 the fifth (29).
            Assert.Equal(new[] { 1 }, Days(requested.ContainWeekOfMonthDates(whole, 0, (int)DayOfWeek.Tuesday)));
            Assert.Equal(new[] { 8 }, Days(requested.ContainWeekOfMonthDates(whole, 1, (int)DayOfWeek.Tuesday)));
            Assert.Equal(new[] { 29 }, Days(requested.ContainWeekOfMonthDates(whole, 4, (int)DayOfWeek.Tuesday)));
            // A term wholly after the requested range yields nothing.
            Assert.Empty(requested.ContainDailyDates(new DateRange(new DateTime(2027, 1, 5), new DateTime(2027, 2, 1))));
            // 2027-01-01 falls in the last ISO week of 2026: its month still starts with week 0
            Assert.Equal(new[] { 5 }, Days(new DateRange(new DateTime(2027, 1, 1), new DateTime(2027, 1, 31)).ContainWeekOfMonthDates(whole, 1, (int)DayOfWeek.Tuesday)));
            // Weeks run Sunday to Saturday: day 1 is a Tuesday, so its week starts on the 29th of
            // the month before and ends on day 5.
            Assert.Equal(new[] { 29, 30, 1, 2, 3, 4, 5 }, Days(Dec(1).ThisWeekDates()));
            // Only the week counts, not the time of day.
            Assert.True(Dec(1).IsThisWeek(Dec(5).AddHours(10)));
            // A one-millisecond difference still counts as equal.
            Assert.True(Dec(1).RoughlyEquals(Dec(1).AddMilliseconds(1)));
        }

        [Fact]
        public void XsdDateParsesUnpaddedDatesAndRefusesBadOnes()
        {
            // Month and day without leading zeros are accepted, and the time after T is not kept
            // in the result.
            Assert.Equal(new DateTime(2026, 3, 5), DateTimeExt.ParseXSDDate("2026-3-5T09:30:00"));
            // A wrong separator and an out-of-range month both throw ObtaviaException carrying the
            // localized DateTime_InvalidFormat text.
            Assert.Equal(Resources.DateTime_InvalidFormat, Assert.Throws<ObtaviaException>(() => DateTimeExt.ParseXSDDate("2026/03/05")).Message);
            Assert.Equal(Resources.DateTime_InvalidFormat, Assert.Throws<ObtaviaException>(() => DateTimeExt.ParseXSDDate("2026-13-05")).Message);
        }

        [Fact]
        public void SoapResultTellsSuccessFaultsAndHttpErrors()
        {
            // The envelope has no namespace here, so the unqualified name "LoginUser" finds the
            // element in Result.
            var ok = new SoapServiceResult(HttpStatusCode.OK, "<?xml version=\"1.0\"?><Envelope><Body><LoginUser id=\"7\"/></Body></Envelope>");
            Assert.True(ok.Succeeded);
            Assert.Equal("7", ok.Result.Descendants("LoginUser").Single().Attribute("id").Value);

            var fault = new SoapServiceResult(HttpStatusCode.OK,
                "<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault>" +
                "<soap:faultstring>Refused</soap:faultstring><soap:detail><soap:Auth><ResponseCode>AUTH_001</ResponseCode>" +
                "<ResponseMessage>Wrong password</ResponseMessage></soap:Auth></soap:detail></soap:Fault></soap:Body></soap:Envelope>",
                "http://server/api", "<parameters/>");
            Assert.False(fault.Succeeded);
            Assert.Equal("AUTH_001", fault.ResponseCode);
            // The code and message come from the detail's ResponseCode and ResponseMessage and are
            // joined in this exact format; faultstring is not used.
            Assert.Equal("Response Code >AUTH_001< Message >Wrong password", fault.ErrorMessage);

            // a standard fault: unqualified faultstring and detail
            var pageFault = new SoapServiceResult(HttpStatusCode.InternalServerError,
                "<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault><faultcode>soap:Client</faultcode>" +
                "<faultstring>Page Not Found</faultstring><detail><getErrorRes><code>1</code><message>No such mode</message></getErrorRes></detail></soap:Fault></soap:Body></soap:Envelope>");
            // In the standard shape, the code comes from the detail's code element but the message
            // comes from faultstring, not from the detail's message.
            Assert.Equal(("1", "Page Not Found"), (pageFault.ResponseCode, pageFault.ErrorMessage));

            var error = new SoapServiceResult(HttpStatusCode.ServiceUnavailable, "busy");
            Assert.False(error.Succeeded);
            // A non-OK status with a body that is not XML gives the numeric status followed by its
            // enum name.
            Assert.Equal("503 ServiceUnavailable", error.ErrorMessage);

            var redirect = new SoapServiceResult(HttpStatusCode.NotModified, "");
            Assert.False(redirect.Succeeded);
            // NotModified is not a success, yet it gives no error message, unlike the 503 above.
            Assert.Null(redirect.ErrorMessage);
        }

        [Fact]
        public void ReportedAndRevokedErrorsReachTheSubscriberWithTheirConnector()
        {
            // The connector serves here only as the sender that the handler filters on.
            var connector = ServiceConnectorFactory.CreateConnector(new DummyAccount("http://127.0.0.1:9", ObtaviaServiceTypes.Office,
                ObtaviaAPITypes.SOAP, "u", "p", ObtaviaAuthTypes.Form, "", ""));
            var seen = new System.Collections.Generic.List<ConnectionErrorEventArgs>();
            // ConnectionError is static, so events from other connectors are ignored.
            ConnectionErrorEventHandler handler = (s, e) => { if (s == connector) seen.Add(e); };
            Service.ElteTo.ConnectionError += handler;
            // The finally block removes the handler even when a call throws, so it does not stay
            // on the static event.
            try
            {
                Service.ElteTo.ReportError(connector, "E1", "Caption", "Detail", false);
                Service.ElteTo.RevokeError(connector, "E1");
            }
            finally
            {
                Service.ElteTo.ConnectionError -= handler;
            }

            Assert.Equal(2, seen.Count);
            Assert.Equal(("E1", "Caption", "Detail", false, false), (seen[0].ErrorCode, seen[0].ErrorCaption, seen[0].ErrorDetail, seen[0].IsNotifyToUser, seen[0].IsErrorCleared));
            // Revoking raises a second event with the same code and IsErrorCleared set.
            Assert.Equal(("E1", true), (seen[1].ErrorCode, seen[1].IsErrorCleared));
        }
    }
}
