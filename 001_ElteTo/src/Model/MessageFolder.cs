using System.Collections.Generic;

namespace ElteTo.Model
{
    /// <summary>
    /// メッセージフォルダ
    /// </summary>
    public class MessageFolder
    {
        /// <summary>
        /// フォルダ毎の一意のID
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// フォルダのバージョン
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// フォルダ名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// フォルダの説明
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 表示順
        /// </summary>
        public ulong Order { get; set; }

        /// <summary>
        /// 親フォルダのID
        /// </summary>
        public string ParentFolderID { get; set; }

        /// <summary>
        /// フォルダ種別
        /// </summary>
        public MessageFolderType FolderType { get; set; }

        /// <summary>
        /// 子フォルダ
        /// </summary>
        public List<string> ChildFolders { get; set; }

        /// <summary>
        /// スレッド
        /// </summary>
        public List<MessageThread> Threads { get; set; }

        public MessageFolder()
        {
            ChildFolders = new List<string>();
            Threads = new List<MessageThread>();
        }
    }
}
