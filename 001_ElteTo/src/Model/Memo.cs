using System;
using System.Collections.Generic;

namespace ElteTo.Model
{
    public class Memo
    {
        private string id;
        private string version;
        private string subject;
        private string body;
        private string htmlBody;
        private string parentFolderID;
        private List<AttachFile> threads;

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
        /// Get or Set Body.
        /// </summary>
        public string Body
        {
            get { return body; }
            set { body = value; }
        }

        /// <summary>
        /// Get or Set Html Body.
        /// </summary>
        public string HtmlBody
        {
            get { return htmlBody; }
            set { htmlBody = value; }
        }

        /// <summary>
        /// Get or Set ParentFolderID.
        /// </summary>
        public string ParentFolderID
        {
            get { return parentFolderID; }
            set { parentFolderID = value; }
        }

        /// <summary>
        /// Get or Set Attach Thread List.
        /// </summary>
        public List<AttachFile> Threads
        {
            get { return threads; }
            set { threads = value; }
        }

        public Memo()
        {
        }
    }
}
