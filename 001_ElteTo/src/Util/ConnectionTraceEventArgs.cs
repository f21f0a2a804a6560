using System;

namespace ElteTo.Util
{
    /// <summary>
    /// Connectサービス内部で発生している事象を通知する為の引数クラス
    /// </summary>
    public class ConnectionTraceEventArgs : EventArgs
    {
        /// <summary>
        /// メッセージ
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 発生時刻
        /// </summary>
        public DateTime Timestamp { get; private set; }

        /// <summary>
        /// 通知レベル
        /// </summary>
        public ConectionTraceLevel Level { get; private set; }

        /// <summary>
        /// コンストラクタ（レベル指定無）
        /// </summary>
        /// <param name="message">メッセージ</param>
        public ConnectionTraceEventArgs(string message)
            : this(message, ConectionTraceLevel.Info)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="level">通知レベル</param>
        public ConnectionTraceEventArgs(string message, ConectionTraceLevel level)
        {
            Message = message;
            Timestamp = DateTime.Now;
            Level = level;
        }
    }
}
