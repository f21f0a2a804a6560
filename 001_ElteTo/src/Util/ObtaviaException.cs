/*
 * A library exception whose message is the text given. The constants are message values:
 * ERROR_UNAUTHENTICATED is a sentence, and the rest equal their own names.
 */
using System;

namespace ElteTo.Util
{
    /// <summary>
    /// 接続ライブラリの例外
    /// </summary>
    public class ObtaviaException : Exception
    {
        public const string ERROR_UNAUTHENTICATED = "Not authenticated.";
        public const string ERROR_NOTIFICATION = "ERROR_NOTIFICATION";
        public const string ERROR_NOTIFICATION_REQUEST_VERSION = "ERROR_NOTIFICATION_REQUEST_VERSION";
        public const string ERROR_NOTIFICATION_REQUEST_PROXY = "ERROR_NOTIFICATION_REQUEST_PROXY";
        public const string ERROR_NOTIFICATION_CONFIRM = "ERROR_NOTIFICATION_CONFIRM";

        public ObtaviaException(string message) : base(message)
        {
        }
    }
}
