/*
 * Holds a notification query response: the start time plus one array of JsonNotification entries
 * per notification category, such as phone memos, workflow, mail, schedules, bulletins, spaces and
 * group mail. Properties are plain get/set pairs over fields. Most bind to JSON keys by name,
 * while three categories whose keys contain a dot are bound through JsonProperty attributes. Any
 * category absent from the response keeps a null array, so consumers have to guard each one
 * separately.
 */
using Newtonsoft.Json;
using System;

namespace ElteTo.Service.RESTConnector
{
    public class JsonNotificationResult : JsonResultBase
    {
        /// <summary>
        /// Non-nullable, so an unset start reads as DateTime.MinValue.
        /// </summary>
        private DateTime _start;
        private JsonNotification[] _phoneMemo;
        private JsonNotification[] _workflow;
        private JsonNotification[] _message;
        private JsonNotification[] _mail;
        private JsonNotification[] _schedule;
        private JsonNotification[] _schedule_facility_approval;
        private JsonNotification[] _bulletin;
        private JsonNotification[] _file;
        private JsonNotification[] _report;
        private JsonNotification[] _space;
        private JsonNotification[] _space_todo;
        private JsonNotification[] _space_discussion;
        private JsonNotification[] _project;
        private JsonNotification[] _db;
        private JsonNotification[] _external;
        private JsonNotification[] _groupmail;

        public DateTime start
        {
            get { return _start; }
            set { _start = value; }
        }
        public JsonNotification[] phoneMemo
        {
            get { return _phoneMemo; }
            set { _phoneMemo = value; }
        }
        public JsonNotification[] workflow
        {
            get { return _workflow; }
            set { _workflow = value; }
        }
        public JsonNotification[] message
        {
            get { return _message; }
            set { _message = value; }
        }
        public JsonNotification[] mail
        {
            get { return _mail; }
            set { _mail = value; }
        }
        public JsonNotification[] schedule
        {
            get { return _schedule; }
            set { _schedule = value; }
        }
        /// <summary>
        /// The JSON key schedule.facility_approval contains a dot, which no C# identifier can hold,
        /// so the attribute maps it onto this underscore-named property. Without it, this array
        /// would never be filled from the response.
        /// </summary>
        [JsonProperty(PropertyName = "schedule.facility_approval")]
        public JsonNotification[] schedule_facility_approval
        {
            get { return _schedule_facility_approval; }
            set { _schedule_facility_approval = value; }
        }
        public JsonNotification[] bulletin
        {
            get { return _bulletin; }
            set { _bulletin = value; }
        }
        public JsonNotification[] file
        {
            get { return _file; }
            set { _file = value; }
        }
        public JsonNotification[] report
        {
            get { return _report; }
            set { _report = value; }
        }
        public JsonNotification[] space
        {
            get { return _space; }
            set { _space = value; }
        }
        [JsonProperty(PropertyName = "space.todo")]
        public JsonNotification[] space_todo
        {
            get { return _space_todo; }
            set { _space_todo = value; }
        }
        /// <summary>
        /// The same mapping, here for the key space.discussion.
        /// </summary>
        [JsonProperty(PropertyName = "space.discussion")]
        public JsonNotification[] space_discussion
        {
            get { return _space_discussion; }
            set { _space_discussion = value; }
        }
        public JsonNotification[] project
        {
            get { return _project; }
            set { _project = value; }
        }
        public JsonNotification[] db
        {
            get { return _db; }
            set { _db = value; }
        }
        public JsonNotification[] external
        {
            get { return _external; }
            set { _external = value; }
        }
        public JsonNotification[] groupmail
        {
            get { return _groupmail; }
            set { _groupmail = value; }
        }
    }
}
