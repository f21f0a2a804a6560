/*
 * Connects one account to a SOAP server. It fills a request envelope from a resource template with
 * the service name, timestamps and the account's credentials, wraps the caller's parameters in the
 * body, and posts it form-encoded to an endpoint chosen by the account's service type. The static
 * Exec does the HTTP work and turns transport exceptions into status codes. The instance Exec
 * wraps it with the busy flag and error reporting, and Query only admits Get-style methods. Auth
 * uses Query to fetch the login user and stores its id, which IsLogin is derived from.
 * Notification and schedule requests are passed on to service objects built around this connector.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using ElteTo.Model;
using ElteTo.Extension;
using ElteTo.Util;

namespace ElteTo.Service.SOAPConnector
{
    /// <summary>
    /// Changes to IsLogin, IsBusy and NotificationLastUpdatedAt are announced through
    /// NotifyPropertyChanged, so bound views can follow login, busy and refresh state.
    /// </summary>
    public class ObtaviaSoapConnector : IObtaviaConnector, INotifyPropertyChanged
    {
        public SoapScheduleService ScheduleService { get; private set; }
        public SoapNotificationsService NotificationService { get; set; }
        /// <summary>
        /// A null or whitespace value means logged out. Auth sets it from the login user's id
        /// attribute and Logout clears it.
        /// </summary>
        public string LoginUserID { get; private set; }

        public ObtaviaSoapConnector(IObtaviaAccount account)
        {
            // デフォルト値を過去1ヶ月に設定
            NotificationLastUpdatedAt = DateTime.Now.AddMonths(-1);

            // The account is assigned before the two services are built, and both services are
            // handed this connector instance.
            this.Account = account;
            NotificationService = new SoapNotificationsService(this);
            ScheduleService = new SoapScheduleService(this);
        }

        #region SOAPリクエスト生成メソッド

        /// <summary>
        /// アカウント情報で認証を通して、Getリクエスト
        /// </summary>
        /// <param name="service"></param>
        /// <param name="method"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        async internal Task<SoapServiceResult> Query(string service, string method, XElement parameters)
        {
            // IndexOf must return 0, so the method name has to start with the service name plus
            // "Get". For example, "OfficeGetLoginUser" with service "Office" passes, while
            // "OfficeSetX" throws before any request is built.
            if (method.IndexOf(service + "Get") != 0 && method.IndexOf(service + "GetList") != 0)
            {
                throw new ObtaviaException("This method is not Get");
            }

            // Uses the UserAgent property. When that value is null or whitespace, the static Exec
            // adds no User-Agent header.
            return await Exec(service, method, parameters, UserAgent);
        }

        /// <summary>
        /// アカウント情報で認証を通して、任意のリクエストの実行
        /// </summary>
        /// <param name="service"></param>
        /// <param name="method"></param>
        /// <param name="parameters"></param>
        /// <param name="useragent"></param>
        /// <returns></returns>
        async internal Task<SoapServiceResult> Exec(string service, string method, XElement parameters, string useragent)
        {
            // ビジー状態をtrue
            IsBusy = true;

            // The finally block resets IsBusy even when the static Exec or ReportError throws.
            try
            {
                SoapServiceResult result = await Exec(Account, service, method, parameters, useragent);

                // These are the three codes the static Exec creates from caught exceptions:
                // cancellation gives RequestTimeout, HttpRequestException gives NotFound, and any
                // other exception gives BadRequest. A real server reply with the same code is
                // reported too. The key is the hash of a prefix plus Account.ID, so each kind of
                // error gets its own key per account. Any other status is returned without a
                // report.
                if (result.StatusCode == System.Net.HttpStatusCode.RequestTimeout)
                {
                    ElteTo.ReportError(this, ("Timeout" + Account.ID).GetHashCode().ToString(), Properties.Resources.MessageLoginFailed, "アカウント:" + Account.Name + "のログインに失敗しました" + result.ErrorMessage, true);
                }
                else if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    ElteTo.ReportError(this, ("NotFound" + Account.ID).GetHashCode().ToString(), Properties.Resources.MessageNetworkNotFound, "アカウント:" + Account.Name + "のログインに失敗しました" + result.ErrorMessage, true);
                }
                else if (result.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    ElteTo.ReportError(this, ("BadRequest" + Account.ID).GetHashCode().ToString(), Properties.Resources.MessageNetworkBadRequest, "アカウント:" + Account.Name + "のログインに失敗しました" + result.ErrorMessage, true);
                }

                return result;
            }
            finally
            {
                IsBusy = false;
            }
        }
        
        /// <summary>
        /// アカウント情報で認証を通して、任意のリクエストの実行
        /// </summary>
        /// <param name="account"></param>
        /// <param name="service"></param>
        /// <param name="method"></param>
        /// <param name="parameters"></param>
        /// <param name="useragent"></param>
        /// <returns></returns>
        async internal static Task<SoapServiceResult> Exec(IObtaviaAccount account, string service, string method, XElement parameters, string useragent)
        {
            // リクエスト時間
            var requestAt = DateTime.Now;
            // Created holds the request time and Expires holds a time three minutes later, both as
            // ISO 8601 text from the extension method.
            var timestamp = requestAt.ToISO8601String();
            var timestampNonce = requestAt.AddMinutes(3).ToISO8601String();

            // 認証要求時の作成
            var templateDoc = XDocument.Parse(Properties.Resources.SoapRequestTemplate);

            // 環境を指定
            templateDoc.Declaration = new XDeclaration("1.0", "UTF-8", "yes");

            // 名前空間取得
            var soapEnc = templateDoc.Root.GetNamespaceOfPrefix("soap-enc");
            // The namespaces come from the prefixes declared on the template's root. The template
            // is parsed fresh on every call, so values filled in here never carry over to the next
            // request.
            var xsi = templateDoc.Root.GetNamespaceOfPrefix("xsi");
            var xsd = templateDoc.Root.GetNamespaceOfPrefix("xsd");
            var ns1 = templateDoc.Root.GetNamespaceOfPrefix("ns1");
            var soapEnv = templateDoc.Root.GetNamespaceOfPrefix("SOAP-ENV");

            // Envelop - ヘッダー
            var header = templateDoc.Root.Element(soapEnc + "Header");
            // The header's Method element gets the service name. The method name goes into the
            // endpoint URL instead.
            header.Element(xsi + "Method").Value = service;
            header.Element(ns1 + "create").Element(ns1 + "Created").Value = timestamp;          // タイムスタンプ
            header.Element(ns1 + "create").Element(ns1 + "Expires").Value = timestampNonce;    // 有効期限

            // Envelop-Header - Login
            var loginNode = header.Element(xsd + "Login").Element(xsd + "LoginUser");
            // The account's username and password are written into the header as element text on
            // every request.
            loginNode.Element(xsd + "Name").Value = account.Username;
            loginNode.Element(xsd + "Password").Value = account.Password;

            // Envelop - Body（動的要素）
            templateDoc.Root.Element(soapEnc + "Body").Add(new XElement(soapEnv + service, parameters));

            // サーバーの種類毎のAPIのエンドポイントを生成
            string apiEndpoint;
            // Each endpoint format receives the server address and the method name. The two Office
            // types keep the method name as given, and the other two types lowercase it. Any other
            // service type returns Unauthorized at once, and nothing is sent.
            switch (account.ServiceType)
            {
                case ObtaviaServiceTypes.Office:
                case ObtaviaServiceTypes.OfficeCloud:
                    // officeの場合、メソッド名はそのまま使う
                    apiEndpoint = string.Format(Properties.Resources.Office91_ApiEndpoint, account.ServerAddress, method);
                    break;
                case ObtaviaServiceTypes.Garoon:
                    apiEndpoint = string.Format(Properties.Resources.Garoon39_ApiEndpoint, account.ServerAddress, method.ToLowerInvariant());
                    break;
                case ObtaviaServiceTypes.GaroonCloud:
                    apiEndpoint = string.Format(Properties.Resources.GaroonCloud_ApiEndpoint, account.ServerAddress, method.ToLowerInvariant());
                    break;
                default:
                    // アカウント情報が不足している場合などはクエリーを生成しない
                    return new SoapServiceResult(HttpStatusCode.Unauthorized, Properties.Resources.MessageLoginFailed, account.ServerAddress, parameters.ToString());
            }

            // HTTPリクエストを実行
            var clientHandler = new HttpClientHandler();

            clientHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
            // A new client is created for each call and disposed in the finally block below.
            HttpClient client = new HttpClient(clientHandler);
            if (!string.IsNullOrWhiteSpace(useragent))
            {
                client.DefaultRequestHeaders.Add("User-Agent", useragent);
            }

            // The Basic header carries the UTF-8 bytes of "user:password" in Base64. For example,
            // user "a" and password "b" give "a:b", which becomes "YTpi".
            if (account.UseBasicAuthentication == true)
            {
                // BASIC認証の方式の先行入力
                var byteArray = Encoding.UTF8.GetBytes(account.BasicAuthUsername + ":" + account.BasicAuthPassword);
                var token = System.Convert.ToBase64String(byteArray);
                var authorizationHeader = new AuthenticationHeaderValue("Basic", token);
                client.DefaultRequestHeaders.Authorization = authorizationHeader;
            }

            // The whole envelope, declaration included, is URL-encoded as the value of a single
            // form field named "data".
            var soapXmlString = "data=" + WebUtility.UrlEncode(templateDoc.ToString());    // 発信するSoapのパラメータ文字列

            var requestContent = new StringContent(soapXmlString, UTF8Encoding.UTF8, "application/x-www-form-urlencoded");
            // Adds a charset parameter whose quoted value is the service name, for example
            // charset="Office".
            requestContent.Headers.ContentType.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue("charset", "\"" + service + "\""));

            // Only exceptions lead to the synthetic status codes. An HTTP error reply does not
            // throw and is returned with its real status and body.
            try
            {
                var response = await client.PostAsync(apiEndpoint, requestContent);

                // レスポンス生成
                var contentBytes = await response.Content.ReadAsByteArrayAsync();
                // The body is decoded as UTF-8 whatever charset the response declares.
                var content = Encoding.UTF8.GetString(contentBytes, 0, contentBytes.Length);
                return new SoapServiceResult(response.StatusCode, content, apiEndpoint, parameters.ToString());
            }
            catch (TaskCanceledException)
            {
                // 通信ができない
                return new SoapServiceResult(HttpStatusCode.RequestTimeout, "", apiEndpoint, parameters.ToString());
            }
            catch (System.Net.Http.HttpRequestException)
            {
                // The result keeps the endpoint and parameters but has an empty body, so callers
                // can tell it apart only by the status code.
                return new SoapServiceResult(HttpStatusCode.NotFound, "", apiEndpoint, parameters.ToString());
            }
            catch (Exception)
            {
                return new SoapServiceResult(HttpStatusCode.BadRequest, "", apiEndpoint, parameters.ToString());
            }
            finally
            {
                client.Dispose();
            }
        }
        #endregion

        #region 認証関係
        public IObtaviaAccount Account { get; private set; }
        
        /// <summary>
        /// ログイン処理
        /// </summary>
        /// <returns></returns>
        async internal Task<bool> Auth()
        {
            // The finally block below raises IsLogin on every path, including failures and
            // exceptions, so listeners always recheck the state.
            bool returnValue = false;

            try
            {
                #region ログイン処理のSOAPリクエスト
                // Asks the server for the login user that matches the account's username.
                var parameters = new XElement("parameters", new XElement("User", Account.Username));

                // リクエスト作成
                var result = await Query("Office", "OfficeGetLoginUser", parameters);

                if (result.Succeeded)
                {
                    var users = result.Result.Descendants("LoginUser");
                    // When no LoginUser element exists anywhere in the result, the call counts as
                    // an authentication failure, and LoginUserID keeps whatever value it had
                    // before.
                    if (users == null || !users.Any())
                    {
                        // ログインユーザーが取得できなかった。
                        IsAuthFailed = true;
                        returnValue = false;
                    }
                    else
                    {
                        // Takes the id from the first LoginUser element that has an id attribute.
                        // A non-empty id makes IsLogin true.
                        LoginUserID = users.Attributes("id").FirstOrDefault().Value;
                        IsAuthFailed = false;
                        returnValue = true;
                    }
                }
                else
                {
                    // ダミーアカウントの場合は、エラーを出さない
                    if (Account is DummyAccount == false)
                    {
                        // The error is reported under the account's hash code, and IsAuthFailed is
                        // left unchanged on this path. Dummy accounts fail silently.
                        ElteTo.ReportError(this, Account.GetHashCode().ToString(), Properties.Resources.MessageLoginFailed, "アカウント:" + Account.Name + "のログインに失敗しました" + result.ErrorMessage, true);
                    }
                    returnValue = false;
                }
                #endregion
            }
            finally
            {
                NotifyPropertyChanged("IsLogin"); // ログイン状態を通知
            }

            return returnValue;
        }

        /// <summary>
        /// ログインを行います。
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Login()
        {
            return await Auth();
        }

        /// <summary>
        /// ログアウトを行います。
        /// </summary>
        public void Logout()
        {
            // Returns early when already logged out, so no extra IsLogin event is raised.
            if (IsLogin == false)
            {
                // 元々ログインしていなかったら卒

                return;
            }

            // Logout only clears local state, and the server is not contacted.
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

        /// <summary>
        /// ビジー状態
        /// </summary>
        bool isBusy;
        /// <summary>
        /// ビジー状態を取得
        /// </summary>
        public bool IsBusy
        {
            get 
            { 
                return isBusy;
            }
            private set
            {
                // The event fires only on a real change, so setting IsBusy to its current value
                // raises nothing.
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
            get
            { 
                return notificationLastUpdatedAt;
            }
            set
            {
                // The event fires only when the date actually changes.
                if (value != notificationLastUpdatedAt)
                {
                    notificationLastUpdatedAt = value;
                    NotifyPropertyChanged("NotificationLastUpdatedAt");
                }
            }
        }
        #endregion

        #region 通知

        /// <summary>
        /// Requests the past month up to now, the same window the constructor uses as the default
        /// for NotificationLastUpdatedAt.
        /// </summary>
        public Task<ILookup<VersionOperation, NotificationItem>> RequestNotification(IEnumerable<NotificationItem> existItems = null)
        {
            // １ヶ月の日付で取得を行う。
            return RequestNotification(DateTime.Now.AddMonths(-1), DateTime.Now, existItems);
        }

        async public Task<ILookup<VersionOperation, NotificationItem>> RequestNotification(DateTime from, DateTime to, IEnumerable<NotificationItem> existItems = null)
        {
            // The time is taken before the request, so the stored date marks when the fetch
            // started. If the request throws, the date is not updated.
            var now = DateTime.Now;

            // The service compares results against existItems and returns them grouped by
            // VersionOperation.
            var retItems = await NotificationService.RequestNotifications(from, to, existItems);

            this.NotificationLastUpdatedAt = now;    // 通知を受け取った日付を保持する。
            return retItems;
        }



        /// <summary>
        /// 通知に確認指定ができるかのフラグ
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool NotificationCanConfirm(NotificationItem item)
        {   
            // Always false, so no notification is treated as confirmable by this connector.
            return false;
        }

        /// <summary>
        /// 通知を確認指定する
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        async public Task<bool> RequestNotificationAsRead(NotificationItem item)
        {   
            // The read, mail-read and receive-mail requests below all return false without
            // contacting the server.
            return false;
        }

        /// <summary>
        /// メールを確認指定する
        /// </summary>
        /// <param name="mEID"></param>
        /// <returns></returns>
        async public Task<bool> RequestMailAsRead(string mEID)
        {
            return false;
        }
        /// <summary>
        /// メールの受信依頼
        /// </summary>
        async public Task<bool> RequestReceiveMail()
        {
            return false;
        }
        #endregion

        #region スケジュール

        /// <summary>
        /// スケジュールの取得リクエストを投げる。
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="existItems"></param>
        /// <returns></returns>
        async public Task<ILookup<VersionOperation, ScheduleEvent>> RequestSchedule(DateTime from, DateTime to, IEnumerable<ScheduleEvent> existItems = null)
        {
            // The request, the date range and the existing items are passed to ScheduleService
            // unchanged.
            var items = await ScheduleService.RequestSchedule(from, to, existItems);
            
            return items;
        }

        #endregion

        #region  施設

        /// <summary>
        /// 施設情報のリクエスト
        /// </summary>
        /// <returns></returns>
        async public Task<IEnumerable<Facility>> RequestFacilitiesDetail()
        {
            // この実装では、施設の一覧は取得しない
            return Enumerable.Empty<Facility>();
        }

        #endregion

        #region バージョン取得

        /// <summary>
        /// サーバーのバージョンリクエスト
        /// </summary>
        /// <returns></returns>
        async public Task<string> RequestBaseVersion()
        {
            // The server version is always reported as an empty string, and no request is made.
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// 属性の変更に対応したイベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region hidden methods

        /// <summary>
        /// プロパティが変化した時の通知メソッド
        /// </summary>
        /// <param name="info"></param>
        private void NotifyPropertyChanged(String info)
        {
            // With no subscribers the notification is skipped, so changes made while nothing
            // listens go unannounced.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

    }
}
