using System;

namespace ElteTo.Model
{
    public class AttachFile
    {
        private string id;
        private string filename;
        private int size;
        private string mimeType;

        /// <summary>
        /// Get or Set ID.
        /// </summary>
        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Get or Set Filename.
        /// </summary>
        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        /// <summary>
        /// Get or Set Size.
        /// </summary>
        public int Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// Get or Set MIME Type.
        /// </summary>
        public string MimeType
        {
            get { return mimeType; }
            set { mimeType = value; }
        }

        public AttachFile()
        {
        }
    }
}
