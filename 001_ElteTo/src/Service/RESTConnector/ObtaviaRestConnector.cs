/*
 * Talks to the server's JSON REST API for one account. Every call goes through RequestJson, which
 * POSTs to a URL built from the account's address and returns the raw reply, or empty text when
 * the server can't be reached. Login fills LoginUserID, which IsLogin reads, and then loads
 * Facilities. Schedule, notification and version work is forwarded to three helper services that
 * are handed this connector. Changes to IsBusy, IsLogin and NotificationLastUpdatedAt are raised
 * through PropertyChanged.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using ElteTo.Model;
using ElteTo.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElteTo.Service.RESTConnector
{
    public class ObtaviaRestConnector : IObtaviaConnector, INotifyPropertyChanged
    {
        public const string INQUIRY_OBTAVIA_VERSION_REST_URL = "versionJson";
        private const string LOGIN_REST_URL = "loginJson";
        private const string MAIL_READ_REST_URL = "mailReadJson";
        private const string MAIL_RECEIVE_REST_URL = "mailReceiveJson";
        private const string AUTHORIZATION_HEADER = "X-Obtavia-Authorization";

        /// <summary>
        /// リクエスト・レスポンスのContent-Type
        /// </summary>
        public readonly string ACCEPT_CONTENT_TYPE = "application/json";

        internal RestScheduleService ScheduleService { get; private set; }
        internal RestNotificationService NotificationService { get; private set; }
        internal RestBaseServices BaseServices { get; private set; }
        public string LoginUserID { get; private set; }

        /// <summary>
        /// すべてのリクエストで使うHttpClient
        /// </summary>
        public HttpClient HttpClientInstance { get; private set; }

        /// <summary>
        /// ログイン時に取得した施設の一覧
        /// </summary>
        public IEnumerable<Facility> Facilities { get; private set; }

        /// <summary>
        /// Setting NotificationLastUpdatedAt here raises no event, since no handler can be attached
        /// yet; LoginUserID starts out null.
        /// </summary>
        public ObtaviaRestConnector(IObtaviaAccount account)
        {
            // デフォルト値を過去1ヶ月に設定
            NotificationLastUpdatedAt = DateTime.Now.AddMonths(-1);

            this.Account = account;
            // One HttpClient serves every request of this connector; headers are set on each
            // HttpRequestMessage, so DefaultRequestHeaders stays empty.
            HttpClientInstance = new HttpClient();
            Facilities = Enumerable.Empty<Facility>();
            ScheduleService = new RestScheduleService(this);
            NotificationService = new RestNotificationService(this);
            BaseServices = new RestBaseServices(this);
        }

        #region RESTリクエスト生成メソッド

        /// <summary>
        /// アカウントのRESTエンドポイントにargsをJSONで送信し、レスポンスを返す。
        /// サーバーに接続できない場合は空文字列
        /// </summary>
        async internal Task<string> RequestJson(string path, object args)
        {
            // ビジー状態をtrue
            IsBusy = true;

            try
            {
                // RestRoot is read inside the try, so a failure while building the URL also ends
                // as empty text.
                var request = new HttpRequestMessage(HttpMethod.Post, RestRoot + path);
                // JsonConvert turns null args into the body "null", which is what Login and
                // RequestReceiveMail send.
                request.Content = new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8, ACCEPT_CONTENT_TYPE);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(ACCEPT_CONTENT_TYPE));
                if (!string.IsNullOrWhiteSpace(UserAgent))
                {
                    // TryAddWithoutValidation lets through a User-Agent that the typed header
                    // parser would reject.
                    request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                }
                // Sent on every request, not just on Login: the value is the Base64 of the UTF-8
                // text "username:password", so "a:b" becomes "YTpi".
                request.Headers.Add(AUTHORIZATION_HEADER, ToBase64(Account.Username + ":" + Account.Password));
                if (Account.UseBasicAuthentication == true)
                {
                    // When the account asks for Basic authentication, a standard Authorization
                    // header goes alongside the custom one.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", ToBase64(Account.BasicAuthUsername + ":" + Account.BasicAuthPassword));
                }

                // Any reply counts as a connection, whatever its status code, so parsing the body
                // decides success.
                var response = await HttpClientInstance.SendAsync(request);
                IsNetworkConnectionFailed = false;
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                // 通信ができない
                IsNetworkConnectionFailed = true;
                // Empty text is the signal for no connection; Login tests for it with
                // IsNullOrWhiteSpace.
                return string.Empty;
            }
            finally
            {
                // Runs on every path, so IsBusy goes back to false even after a failure.
                IsBusy = false;
            }
        }

        /// <summary>
        /// サーバーのアドレスの挿入位置をサービス毎のRESTのパスで置き換えたURL
        /// </summary>
        private string RestRoot
        {
            get
            {
                // The enum name picks two resource entries; for example, GaroonDBDistributed reads
                // ServerRestPathInsertionPointGaroonDBDistributed and
                // ServerRestPathGaroonDBDistributed.
                var service = Enum.GetName(typeof(ObtaviaServiceTypes), Account.ServiceType);
                var insertionPoint = new Regex(Resources.ResourceManager.GetString("ServerRestPathInsertionPoint" + service, Resources.Culture));
                // The first entry is a regex and the second is its replacement, which may use $
                // substitutions. Only the first match in the address is replaced; with no match,
                // the address is kept whole and path is appended to it.
                return insertionPoint.Replace(Account.ServerAddress, Resources.ResourceManager.GetString("ServerRestPath" + service, Resources.Culture), 1);
            }
        }

        private static string ToBase64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// サーバーがsuccessを返したかどうか
        /// </summary>
        private async Task<bool> RequestSucceeded(string path, object args)
        {
            var response = await RequestJson(path, args);
            try
            {
                // Empty text from a failed connection, or a body that is not JSON, ends as false
                // through either the null check or the caught JsonException.
                var result = JsonConvert.DeserializeObject<JsonResultSimple>(response);
                return result != null && result.success;
            }
            catch (JsonException)
            {
                return false;
            }
        }
        #endregion

        #region 認証関係
        public IObtaviaAccount Account { get; private set; }

        /// <summary>
        /// ログインを行います。
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Login()
        {
            var response = string.Empty;
            try
            {
                // Cleared first, so IsLogin is false while the request runs and after any failure.
                LoginUserID = string.Empty;
                response = await RequestJson(LOGIN_REST_URL, null);
                if (string.IsNullOrWhiteSpace(response))
                {
                    // The error code is the hash of the path text, and string hashes may differ
                    // between processes, so compare it with a hash computed in the same run.
                    // IsAuthFailed is left as it was, since nothing was learned about the
                    // credentials.
                    ElteTo.ReportError(this, LOGIN_REST_URL.GetHashCode().ToString(), Resources.MessageGeneralNetworkError, "", true);
                    return false;
                }

                // JObject.Parse throws JsonReaderException on text that is not a JSON object; the
                // JsonException catch reports it together with the raw reply.
                var result = JObject.Parse(response);
                // A missing success flag, or a missing row.id, leaves LoginUserID empty or null,
                // so IsLogin stays false.
                if ((bool?)result["success"] == true)
                {
                    LoginUserID = (string)result.SelectToken("row.id");
                }
                // Set only once a parsed reply exists, so a network failure never marks
                // authentication as failed.
                IsAuthFailed = !IsLogin;
                if (IsLogin)
                {
                    // Facilities are fetched only after a successful login. Exceptions other than
                    // JsonException from this call reach the caller, but the finally below still
                    // raises IsLogin first.
                    Facilities = await ScheduleService.RequestFacilities();
                }
                return IsLogin;
            }
            catch (JsonException e)
            {
                ElteTo.ReportError(this, LOGIN_REST_URL.GetHashCode().ToString(), Resources.MessageLoginFailed, "response:" + response + "\nmessage:" + e.Message, true);
                return false;
            }
            finally
            {
                NotifyPropertyChanged("IsLogin"); // ログイン状態を通知
            }
        }

        /// <summary>
        /// ログアウトを行います。
        /// </summary>
        public void Logout()
        {
            // Only local state is cleared; no request is sent to the server.
            LoginUserID = string.Empty;
            NotifyPropertyChanged("IsLogin"); // ログイン状態を通知
        }

        /// <summary>
        /// ログイン中かどうか
        /// </summary>
        public bool IsLogin
        {
            // LoginUserIDに値が入っているかどうか
            get { return !string.IsNullOrWhiteSpace(LoginUserID); }
        }

        /// <summary>
        /// 認証に失敗した状態かどうか。
        /// </summary>
        public bool IsAuthFailed { get; set; }
        /// <summary>
        /// ネットワークに繋がらない状態かどうか。
        /// </summary>
        public bool IsNetworkConnectionFailed { get; set; }
        /// <summary>
        /// HTTP リクエストに使用する UserAgent
        /// </summary>
        public string UserAgent { get; set; }
        #endregion

        #region ビジー状態

        bool isBusy;
        /// <summary>
        /// ビジー状態を取得
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            private set
            {
                // Raises PropertyChanged only on a real change, so the repeated sets in
                // RequestJson notify only when the value flips.
                if (value != isBusy)
                {
                    isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }
        #endregion

        #region 最後に通知を受け取った日付
        DateTime notificationLastUpdatedAt;

        /// <summary>
        /// 通知に関する最後に更新した日付
        /// </summary>
        public DateTime NotificationLastUpdatedAt
        {
            get { return notificationLastUpdatedAt; }
            set
            {
                if (value != notificationLastUpdatedAt)
                {
                    notificationLastUpdatedAt = value;
                    NotifyPropertyChanged("NotificationLastUpdatedAt");
                }
            }
        }
        #endregion

        #region 通知

        public Task<ILookup<VersionOperation, NotificationItem>> RequestNotification(IEnumerable<NotificationItem> existItems = null)
        {
            // １ヶ月の日付で取得を行う。
            return RequestNotification(DateTime.Now.AddMonths(-1), DateTime.Now, existItems);
        }

        async public Task<ILookup<VersionOperation, NotificationItem>> RequestNotification(DateTime from, DateTime to, IEnumerable<NotificationItem> existItems = null)
        {
            // Captured before the request, so the stamp marks when this sync started; if the
            // service throws, the stamp stays unchanged.
            var now = DateTime.Now;

            var retItems = await NotificationService.RequestNotification(from, to, existItems);

            this.NotificationLastUpdatedAt = now;    // 通知を受け取った日付を保持する。
            return retItems;
        }

        public bool NotificationCanConfirm(NotificationItem item)
        {
            return NotificationService.NotificationCanConfirm(item);
        }

        public Task<bool> RequestNotificationAsRead(NotificationItem item)
        {
            return NotificationService.RequestNotificaitonAsRead(item);
        }

        /// <summary>
        /// メールを確認指定する
        /// </summary>
        public Task<bool> RequestMailAsRead(string mEID)
        {
            // Sends {"id": mEID}; the tests show that an unknown id yields false.
            return RequestSucceeded(MAIL_READ_REST_URL, new { id = mEID });
        }

        /// <summary>
        /// メールの受信依頼
        /// </summary>
        public Task<bool> RequestReceiveMail()
        {
            return RequestSucceeded(MAIL_RECEIVE_REST_URL, null);
        }
        #endregion

        #region スケジュール

        public Task<ILookup<VersionOperation, ScheduleEvent>> RequestSchedule(DateTime from, DateTime to, IEnumerable<ScheduleEvent> existItems = null)
        {
            // LoginUserID is passed as it stands, which is null before the first Login.
            return ScheduleService.RequestSchedule(from, to, LoginUserID, existItems);
        }
        #endregion

        /// <summary>
        /// サーバーのバージョンリクエスト
        /// </summary>
        public Task<string> RequestBaseVersion()
        {
            return BaseServices.RequestBaseVersion();
        }

        /// <summary>
        /// 属性の変更に対応したイベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
