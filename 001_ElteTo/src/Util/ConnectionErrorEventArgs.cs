/*
 * Event data describing a connection error, or the clearing of one, with a code, caption, detail
 * text and whether the user should be told.
 */
using System;

namespace ElteTo.Util
{
    public class ConnectionErrorEventArgs : EventArgs
    {
        public string ErrorCode { get; private set; }
        public string ErrorCaption { get; private set; }
        public string ErrorDetail { get; private set; }
        public bool IsNotifyToUser { get; private set; }
        public bool IsErrorCleared { get; set; }

        /// <summary>
        /// エラーから復帰した時の通知に使用する
        /// </summary>
        public ConnectionErrorEventArgs(string code, bool isErrorCleared)
        {
            this.ErrorCode = code;
            this.IsErrorCleared = isErrorCleared;

            // The chained assignment sets both caption and detail to empty strings, and
            // notification is switched off, so a recovery event carries only the code and the
            // cleared flag.
            this.ErrorCaption = ErrorDetail = string.Empty;
            this.IsNotifyToUser = false;
        }

        /// <summary>
        /// The error-reporting form: notification defaults to true and IsErrorCleared is left
        /// false.
        /// </summary>
        public ConnectionErrorEventArgs(string code, string caption, string detail, bool isNotifyToUser = true)
        {
            this.ErrorCode = code;
            this.ErrorCaption = caption;
            this.ErrorDetail = detail;
            this.IsNotifyToUser = isNotifyToUser;
        }
    }
}
