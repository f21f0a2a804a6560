/*
 * Data shapes for a REST schedule response: a result holds rows of events, and each event has an
 * optional recurrence and derived time-range text. The private flag is named _private because
 * private is a C# keyword.
 */
namespace ElteTo.Service.RESTConnector
{
    public class JsonSchedule
    {
        public int id{ get; set; }
        public bool _private{ get; set; }
        public bool allDay{ get; set; }
        public bool banner{ get; set; }
        public System.DateTime? start{ get; set; }
        public System.DateTime? end{ get; set; }
        /// <summary>
        /// All-day events return the fixed all-day label whatever their times. Otherwise both times
        /// must be set and not DateTime.MinValue, for example 09:00 and 17:30 give "09:00-17:30" in
        /// 24-hour form. Any other case returns an empty string.
        /// </summary>
        public string minutes
        {
            get
            {
                if(this.allDay == true) { return "終日"; }
                else if (this.start != null && this.end != null && this.start != System.DateTime.MinValue && this.end != System.DateTime.MinValue)
                {
                    return this.start.Value.ToString("HH:mm") + "-" + end.Value.ToString("HH:mm");
                }
                else
                {
                    return "";
                }
            }
        }
        public JsonRecurrence recurrence{ get; set; }
        public string title{ get; set; }
        public string plan{ get; set; }
        public string detail{ get; set; }
        public string body{ get; set; }
        /// <summary>
        /// The nullable element type lets the arrays hold null entries.
        /// </summary>
        public int?[] users{ get; set; }
        public int?[] facilities{ get; set; }
    }

    public class JsonRecurrence
    {
        public System.DateTime? from{ get; set; }
        public System.DateTime? until{ get; set; }
        public string type{ get; set; }
        public int? wday{ get; set; }
        public int? mday{ get; set; }
        public string start{ get; set; }
        public string end{ get; set; }
        public string timezone{ get; set; }
    }

    public class JsonScheduleResult : JsonResultBase
    {
        public JsonSchedule[] rows{ get; set; }
        public object next{ get; set; }
    }
}
