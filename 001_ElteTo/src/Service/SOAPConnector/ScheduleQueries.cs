/*
 * Gathers the names the SOAP schedule code uses for methods, XML elements and attributes, plus the
 * text formats for list keys and event links. Names written as "{namespace}local" are expanded
 * names that LINQ to XML turns into a namespaced XName. The bare names are local names only.
 */
namespace ElteTo.Service.SOAPConnector
{
    /// <summary>
    /// SOAPスケジュールサービスの要素名・属性名・書式
    /// </summary>
    public static class ScheduleQueries
    {
        /// <summary>
        /// This URI is joined into the expanded names below at compile time, so changing it changes
        /// all of them.
        /// </summary>
        public const string ScheduleNameSpace = "urn:obtavia:schedule";

        // サービス名とメソッド名（メソッドはサービス名+"Get"で始まる）
        public const string ScheduleMethodName = "Schedule";
        public const string ReqScheduleFilter = "ScheduleGetEvents";
        public const string GetEventVersionFilter = "ScheduleGetEventVersions";
        public const string GetEventByIdFilter = "ScheduleGetEventsById";

        // 名前空間付きで検索する要素（"{名前空間}ローカル名"）
        public const string ScheduleElement = "{" + ScheduleNameSpace + "}schedule_event";
        public const string Event = "{" + ScheduleNameSpace + "}event";
        public const string AllDay = "{" + ScheduleNameSpace + "}all_day";
        public const string StartOnly = "{" + ScheduleNameSpace + "}start_only";

        // 名前空間を付けて検索する要素
        public const string When = "when";
        public const string NormalDate = "date";
        public const string NormalDateTime = "datetime";
        public const string RepeatInfo = "repeat_info";
        public const string Condition = "condition";
        public const string RepeatExceptionDateList = "exclusive_dates";
        public const string RepeatExceptoionDate = "exclusive_date";
        public const string MemberList = "members";
        public const string Member = "member";

        // 要求の要素と、メンバーの種類
        public const string Schedule = "schedule";
        public const string EventId = "event_id";
        public const string User = "user";
        public const string Organization = "organization";
        public const string Facility = "facility";

        // 属性
        public const string Id = "id";
        public const string Begin = "start";
        public const string End = "end";
        public const string VersionAttribute = "version";
        public const string OperationAttribute = "operation";
        public const string TypeAttribute = "event_type";
        public const string PublicTypeAttribute = "public_type";
        public const string Plan = "plan";
        public const string Detail = "detail";
        public const string Description = "description";
        public const string CondRepeatAttribute = "type";
        public const string CondDayAttribute = "day";
        public const string CondWeekAttribute = "week";
        public const string CondTermDateBeginAttribute = "start_date";
        public const string CondTermDateEndAttribute = "end_date";
        public const string CondTimeBeginAttribute = "start_time";
        public const string CondTimeEndAttribute = "end_time";

        // 備考がこの文字列で始まる予定は表示しない
        public const string TokonMark = "VIEW:";

        // 書式
        public const string ListItemDateTimeFormat = "_yyyyMMdd-HHmmss";
        /// <summary>
        /// A composite format with three slots: {0} and {1} sit on either side of the /o/ segment,
        /// and {2} fills EID after the ScheduleView page query.
        /// </summary>
        public const string OfficeEventNavigationFomat = "{0}/o/{1}&page=ScheduleView&EID={2}";
        /// <summary>
        /// Gives ten characters: a four-digit year, then a two-digit month and day, separated by
        /// hyphens.
        /// </summary>
        public const string OfficeEventDateNavigationFormat = "yyyy-MM-dd";
        /// <summary>
        /// Not a composite format: it ends with "event=", so it is a prefix with no placeholder.
        /// </summary>
        public const string GaroonEventNavigationFormat = "/g/schedule/view?event=";
    }
}
