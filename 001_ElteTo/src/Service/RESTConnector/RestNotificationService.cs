/*
 * Fetches notifications for a date range through the shared connector, turns each module's JSON
 * entries into NotificationItem objects, and compares them with previously known items to tag each
 * one as added, removed or modified, grouped by that status. It also decides whether an item can
 * be confirmed, and marks an item as read either through the connector's mail call or by sending a
 * GET or POST built from the item's link. The connector is the shared state: its account supplies
 * the server address and service type, and its HTTP client and user agent carry the read request.
 * A failed fetch is reported with ElteTo.ReportError, and a successful one clears it with
 * RevokeError under the same key.
 */
using ElteTo.Extension;
using ElteTo.Model;
using ElteTo.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ElteTo.Service.RESTConnector
{
    internal class RestNotificationService
    {
        /// <summary>
        /// Every method here reads the account, HTTP client and user agent from this connector,
        /// which is set once in the constructor.
        /// </summary>
        private ObtaviaRestConnector Connector { get; set; }
        public RestNotificationService(ObtaviaRestConnector connector)
        {
            Connector = connector;
        }
        /// <summary>
        /// リストに送られてきた通知情報を取得
        /// 送られてきたものが存在しない場合はnullを返す
        /// </summary>
        /// <returns>通知情報（Version列挙付き）</returns>
        public async Task<ILookup<VersionOperation, NotificationItem>> RequestNotification(DateTime from, DateTime to,
            IEnumerable<NotificationItem> existItems = null)
        {
            var param = new Parameter<string>(from.ToISO8601String(), to.ToISO8601String());
            // Initialised before the try so the catch block can put the raw text in its error
            // report; it stays empty if the request itself throws.
            var resultString = String.Empty;

            try
            {
                resultString = await Connector.RequestJson("bulletinJson", param);

                var results = new List<NotificationItem>();

                var settings = new Newtonsoft.Json.JsonSerializerSettings();
                // Dates parsed from the JSON are converted to local time.
                settings.DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Local;
                var serviceInfoResult = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonResultSimple>(resultString, settings);
                if (serviceInfoResult == null || !serviceInfoResult.success)
                {
                    // エラーが発生している場合はnull
                    return null;
                }

                var data = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonNotificationResult>(resultString, settings);
                // Each module's list is tagged with its own module ID, and a null list adds
                // nothing.
                results.AddRange(ExtractJsonResults(data.bulletin, "RBOT"));
                results.AddRange(ExtractJsonResults(data.mail, "MAIL"));
                results.AddRange(ExtractJsonResults(data.message, "MESG"));
                results.AddRange(ExtractJsonResults(data.workflow, "WORK"));
                results.AddRange(ExtractJsonResults(data.file, "FILE"));
                results.AddRange(ExtractJsonResults(data.phoneMemo, "TMEM"));
                results.AddRange(ExtractJsonResults(data.report, "REPT"));
                results.AddRange(ExtractJsonResults(data.schedule, "SCH"));
                results.AddRange(ExtractJsonResults(data.schedule_facility_approval, "RSCH"));
                results.AddRange(ExtractJsonResults(data.external, "EXT"));
                results.AddRange(ExtractJsonResults(data.space, "SPAC"));
                results.AddRange(ExtractJsonResults(data.space_todo, "SPAC_TODO"));
                results.AddRange(ExtractJsonResults(data.space_discussion, "SPAC_DISCUSSION"));
                results.AddRange(ExtractJsonResults(data.project, "PJ"));
                results.AddRange(ExtractJsonResults(data.db, "DB"));
                results.AddRange(ExtractJsonResults(data.groupmail, "GMAIL"));

                // A null existItems counts as empty, so every fetched item ends up as new; the
                // array keeps the caller's sequence from being enumerated more than once.
                var oldItems = (existItems ?? new NotificationItem[] { }).ToArray();

                var removeList = oldItems.Except(results, new NotificationItemComparer()).Select(e=>
                {
                    e.Status = VersionOperation.Remove;
                    return e;
                });
                // Intersect yields elements of the first sequence, so modified entries are the
                // freshly fetched objects; ToArray sets their Status once and lets the Except
                // calls below reuse the same objects.
                var modifyList = results.Intersect(oldItems, new NotificationItemUpdateComparer()).Select(e =>
                    {
                        e.Status = VersionOperation.Modify;
                        return e;
                     }).ToArray();
                // Old items not counted as modified, compared with NotificationItemComparer.
                var sameList = oldItems.Except( modifyList, new NotificationItemComparer());
                var newList = results.Except(sameList, new NotificationItemComparer()).Except(modifyList, new NotificationItemComparer());

                // The error key is built from the same fixed text as in ReportError, so a success
                // clears an earlier failure report.
                ElteTo.RevokeError(Connector, "GetBulletinJson".GetHashCode().ToString());

                return newList.Concat(removeList)
                    .Concat(modifyList).ToArray().ToLookup(e=>e.Status);
            }
            catch (Exception ex)
            {
                // Any exception, including one from parsing, is reported together with the full
                // response text and its message.
                ElteTo.ReportError(Connector, "GetBulletinJson".GetHashCode().ToString(),
                  Resources.MessageNotificationDecodeFailed,
                  "The Json data is: " + resultString + "Occurred error message: " + ex.Message, true);

                return null;
            }
        }
        /// <summary>
        /// JSONで作成された通知情報を切り出してすべてを結合して返す
        /// </summary>
        /// <param name="notifications"></param>
        /// <param name="moduleID"></param>
        /// <returns></returns>
        private IEnumerable<NotificationItem> ExtractJsonResults(IEnumerable<JsonNotification> notifications, string moduleID)
        {
            // A module whose list is missing in the JSON contributes nothing.
            if (notifications == null)
                return Enumerable.Empty<NotificationItem>();

            try
            {
                // An entry with sub-items expands into one NotificationItem per sub-item, each
                // subject prefixed with the entry's name and ": "; an entry without sub-items
                // becomes one item with no prefix.
                return notifications.SelectMany(n =>
                {
                    if (n.items == null)
                    {
                        var results = new List<NotificationItem>();
                        results.Add(ExtractJsonResult(n, moduleID, ""));
                        return results; // サブエントリがない場合は、一つだけ
                    }
                    // The ToList at the end runs the lazy projection inside the try, so an
                    // exception from ExtractJsonResult is caught here instead of surfacing later
                    // in AddRange.
                    return n.items.Select(i => ExtractJsonResult(i, moduleID, n.name + ": "));
                }).ToList();
            }
            catch (Exception)
            {
                // One failing entry discards the whole module's list, not just that entry.
                return Enumerable.Empty<NotificationItem>();
            }
        }
        private NotificationItem ExtractJsonResult(JsonNotification n, string moduleID, string prefix = "")
        {
            var addr = Connector.Account.ServerAddress;
            // The scheme-and-host group is optional, so the match also succeeds for a relative
            // url; the group is then empty and addr is left unchanged.
            var m = Regex.Match(n.url, "^(http[s]?://[^/]+)?");
            if (m.Success)
            {
                // アドレスが末尾に同一要素があったら、それを消す（現象代対応）
                if (addr.EndsWith(m.Groups[1].Value))
                {
                    addr = addr.Substring(0, addr.Length - m.Groups[1].Value.Length);
                }
            }

            // MAILのばーあいは、メール or WEBメールの２種類なので次のルールで切り替え
            if (moduleID == "MAIL")
            {
                // Web-mail links are filed under GMAIL, which the exact "MAIL" checks elsewhere do
                // not match.
                if (Regex.Match(n.url, "thunderSys=webmail").Success)
                {
                    moduleID = "GMAIL";
                }
            }

            var Item = new NotificationItem();
            Item.Connector = Connector;
            // A non-blank itemType T gives a combined ID such as MAIL_T; a blank one leaves the
            // module ID as is.
            Item.ModuleID = (String.IsNullOrWhiteSpace(n.itemType) ? moduleID : moduleID + "_" + n.itemType);
            // Without a server id, the hash of the received time joined with the url serves as the
            // item ID, so entries with the same time and link get the same ID.
            Item.ItemID = (n.id ?? (n.receivedAt + n.url).GetHashCode().ToString());
            Item.Status = VersionOperation.Add;

            Item.ReceiveAt = n.receivedAt;
            // Absolute links are kept; relative ones are prefixed with the account address.
            Item.SubjectUrl = (n.url.StartsWith("http")) ? n.url : addr + n.url;
            Item.Subject = prefix + n.title;
            Item.Abstract = n.body;
            Item.Sender = n.senderName;
            Item.SenderID = n.senderId;
            return Item;
        }
        /// <summary>
        /// 指定した通知が確認可能かどうかを判別する
        /// （主に、外部通知が対象になるはず）
        /// </summary>
        /// <param name="item">判定対象</param>
        /// <returns>確認可能な場合はtrue</returns>
        internal bool NotificationCanConfirm(NotificationItem item)
        {
            // Garoonの場合は：確認機能が使えない
            if (Connector.Account.ServiceType == ObtaviaServiceTypes.Garoon
                || Connector.Account.ServiceType == ObtaviaServiceTypes.GaroonCloud
                || Connector.Account.ServiceType == ObtaviaServiceTypes.GaroonDBDistributed)
            {
                // 外部通知の場合は、常にQuickするしかない
                if (item.ModuleID == "EXT")
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 指定した通知を既読にする（メールの場合のみ）
        /// </summary>
        /// <param name="item">対象通知情報</param>
        /// <returns>処理に成功した場合はtrue</returns>
        internal async Task<bool> RequestNotificaitonAsRead(NotificationItem item)
        {
            var url = item.SubjectUrl;
            var param = String.Empty;
            // The request is built up in steps below; its method and content depend on whether
            // param is filled.
            var request = new HttpRequestMessage();
            // 何もできない場合もあるので、その場合は普通にURLを開く
            if (!String.IsNullOrWhiteSpace(Connector.UserAgent))
            {
                request.Headers.Add("User-Agent", Connector.UserAgent);
            }

            // Only an exact "MAIL" module ID takes this path, so GMAIL or MAIL_T items fall
            // through to a plain GET of their link.
            if (item.ModuleID == "MAIL")
            {
                // Takes the run of digits after "message/" in the link as the mail ID; without it
                // the link is requested unchanged.
                Match pickupMailID = Regex.Match(url, "message/(?<messageid>\\d+)", RegexOptions.IgnoreCase);
                if (pickupMailID.Groups["messageid"].Success)
                {
                    var mailId = pickupMailID.Groups["messageid"].Value;
                    switch (item.Connector.Account.ServiceType)
                    {
                        case ObtaviaServiceTypes.Garoon:
                        case ObtaviaServiceTypes.GaroonCloud:
                        case ObtaviaServiceTypes.GaroonDBDistributed:
                            // For Garoon service types the link is rewritten to the mail API path
                            // and then requested with GET, because param stays empty.
                            url = url.Replace("mail/message/", "mail/api/mail/message");
                            break;
                        default:
                            // For other service types the connector's own read call handles the
                            // mail, and its result is returned without sending this request.
                            return await Connector.RequestMailAsRead(mailId);
                    }
                }
            }
            else if (item.ModuleID == "SPAC" || item.ModuleID == "SPAC_DISCUSSION")
            {
                // 掲示板コメント注目
                // モジュールの種類を調べる
                Match pickupSpace = Regex.Match(url, "(index|thread)\\.csp\\?sid=(?<sid>\\d+)(.*&cmtId=(?<commentid>\\d+))?", RegexOptions.IgnoreCase);
                // For example, ".../thread.csp?sid=12&x=1&cmtId=34" gives sid 12 and comment 34,
                // so param becomes "index.csp?sid=12#cmt34" and the target becomes the cgi-bin
                // folder under the server address.
                if (pickupSpace.Groups["sid"].Success)
                {
                    param = String.Format("index.csp?sid={0}", pickupSpace.Groups["sid"].Value);
                    if (pickupSpace.Groups["commentid"].Success)
                    {
                        param += String.Format("#cmt{0}", pickupSpace.Groups["commentid"].Value);
                    }
                    // A slash is inserted only when the server address lacks a trailing one.
                    url = Connector.Account.ServerAddress + (Connector.Account.ServerAddress.EndsWith("/") ? "" : "/") + "cgi-bin/";
                }
            }
            ElteTo.TraceVerbose(Connector, "GotoURL: " + url);

            try
            {
                // An invalid url makes the Uri constructor throw, which ends in the catch and
                // returns false.
                request.RequestUri = new Uri(url);
                // 掲示板はPOSTで既読にする
                if (!String.IsNullOrWhiteSpace(param))
                {
                    // A filled param means the space case, so the read is sent as a POST with
                    // param as the body and the AJAX request header.
                    request.Method = HttpMethod.Post;
                    request.Headers.Add("X-Requested-With", "XMLHttpRequest");
                    request.Content = new StringContent(param, System.Text.Encoding.UTF8, "application/json");
                }
                else
                {
                    // 無いときは、GETで行う
                    request.Method = HttpMethod.Get;
                }
                using (var response = await Connector.HttpClientInstance.SendAsync(request))
                {
                    // A non-success status throws here, which the catch turns into false; the
                    // response is disposed either way.
                    response.EnsureSuccessStatusCode();
                }
                return true;
            }
            catch (Exception)
            {
                // ここでエラーが発生しても、ブラウザを開くことで解決するので
                // エラーは通知しない
                return false;
            }
        }
    }




}
