namespace ElteTo.Model
{
    public class MessageFollowIndex
    {
        private string id;
        private int number;
        private string parentThreadID;

        /// <summary>
        /// Get or Set ID.
        /// </summary>
        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Get or Set Number.
        /// </summary>
        public int Number
        {
            get { return number; }
            set { number = value; }
        }

        /// <summary>
        /// Get or Set ParentThreadID.
        /// </summary>
        public string ParentThreadID
        {
            get { return parentThreadID; }
            set { parentThreadID = value; }
        }

        public MessageFollowIndex()
        {
        }
    }
}
