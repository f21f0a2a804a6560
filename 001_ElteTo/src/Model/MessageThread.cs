using System;
using System.Collections.Generic;

namespace ElteTo.Model
{
    public class MessageThread
    {
        private string id;
        private string version;
        private string subject;
        private string description;
        private List<MessageFollowIndex> follows;

        /// <summary>
        /// Get or Set ID.
        /// </summary>
        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Get or Set Version.
        /// </summary>
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Get or Set Subject.
        /// </summary>
        public string Subject
        {
            get { return subject; }
            set { subject = value; }
        }

        /// <summary>
        /// Get or Set Description.
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Get or Set MessageFollowIndex List.
        /// </summary>
        public List<MessageFollowIndex> Follows
        {
            get { return follows; }
            set { follows = value; }
        }

        public MessageThread()
        {
        }
    }
}
