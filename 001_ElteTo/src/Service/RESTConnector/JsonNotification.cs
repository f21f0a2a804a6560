/*
 * Carries one notification entry as read from the REST service's JSON: who sent it, when it
 * arrived, its type, link and title, and content fields such as subject, body and file name. Every
 * member is a plain get/set over a backing field with no checks, and the serializer matches the
 * lowercase property names against the JSON keys. Through items, an entry can nest further entries
 * of the same shape.
 */
using System;

namespace ElteTo.Service.RESTConnector
{
    public class JsonNotification
    {
        private string _id;
        private string _notificationId;
        private string _senderId;
        private string _senderName;
        /// <summary>
        /// This is a non-nullable DateTime, so if it is never set it keeps DateTime.MinValue rather
        /// than signalling absence.
        /// </summary>
        private DateTime _receivedAt;
        private string _type;
        private string _url;
        private string _title;
        private string _handleType;
        private string _name;
        private string _subject;
        private string _body;
        private string _fileName;
        /// <summary>
        /// Child entries of the same type. The field stays null unless the JSON or a caller sets
        /// it, so readers must check it before iterating.
        /// </summary>
        private JsonNotification[] _items;
        private string _itemType;

        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string notificationId
        {
            get { return _notificationId; }
            set { _notificationId = value; }
        }

        public string senderId
        {
            get { return _senderId; }
            set { _senderId = value; }
        }

        public string senderName
        {
            get { return _senderName; }
            set { _senderName = value; }
        }

        public DateTime receivedAt
        {
            get { return _receivedAt; }
            set { _receivedAt = value; }
        }

        public string type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string url
        {
            get { return _url; }
            set { _url = value; }
        }

        public string title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string handleType
        {
            get { return _handleType; }
            set { _handleType = value; }
        }

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        public string body
        {
            get { return _body; }
            set { _body = value; }
        }

        public string fileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public JsonNotification[] items
        {
            get { return _items; }
            set { _items = value; }
        }

        public string itemType
        {
            get { return _itemType; }
            set { _itemType = value; }
        }
    }
}
