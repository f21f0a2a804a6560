/*
 * Relays connector errors and traces to library users through two static events. ReportError
 * raises ConnectionError with a code, caption and detail, RevokeError raises the same event
 * carrying only the code, and TraceVerbose raises ConnectionTrace at Verbose level. Handlers run
 * on the caller's thread during the call, and with no subscribers each call does nothing.
 * BuildInfo holds shared error codes and message texts.
 */
using ElteTo.Util;

namespace ElteTo.Service
{
    /// <summary>
    /// 接続クラスで発生したエラーとトレースを、ライブラリの利用者へ通知する
    /// </summary>
    public static class ElteTo
    {
        /// <summary>
        /// エラーの発生と解消の通知
        /// </summary>
        public static event ConnectionErrorEventHandler ConnectionError;

        /// <summary>
        /// 接続処理のトレース通知
        /// </summary>
        public static event ConnectionTraceEventHandler ConnectionTrace;

        /// <summary>
        /// isNotifyToUser defaults to true and is passed on in the event args, so subscribers
        /// decide whether to show the error.
        /// </summary>
        public static void ReportError(IObtaviaConnector connector, string code, string caption, string detail, bool isNotifyToUser = true)
        {
            ConnectionError?.Invoke(connector, new ConnectionErrorEventArgs(code, caption, detail, isNotifyToUser));
        }

        public static void RevokeError(IObtaviaConnector connector, string code)
        {
            ConnectionError?.Invoke(connector, new ConnectionErrorEventArgs(code, true));
        }

        public static void TraceVerbose(IObtaviaConnector connector, string message)
        {
            ConnectionTrace?.Invoke(connector, new ConnectionTraceEventArgs(message, ConectionTraceLevel.Verbose));
        }

        /// <summary>
        /// ビルド共通の定数（エラーコードと表示文言）
        /// </summary>
        public static class BuildInfo
        {
            public const string SoapNotLogin = "Not logged in to the SOAP service.";
            public const string DefaultCulture = "en-US";

            /// <summary>
            /// These codes equal their own names, so a code can be logged as it is.
            /// </summary>
            public const string MessageScheduleConnectionRetryFailed = "MessageScheduleConnectionRetryFailed";
            public const string MessageScheduleVersionConnectionFailed = "MessageScheduleVersionConnectionFailed";
            public const string MessageScheduleRetryConnectionFailed = "MessageScheduleRetryConnectionFailed";
            public const string MessageScheduleDecodeFailed = "MessageScheduleDecodeFailed";

            public const string ScheduleConnectionFailedMessage = "Could not connect to the schedule service.";
            public const string ScheduleRequestFailedMessage = "The schedule request failed.";
        }
    }
}
