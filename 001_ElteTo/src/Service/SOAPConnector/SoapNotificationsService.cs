/*
 * Keeps notifications in step with a remote SOAP service through a connector that has to be logged
 * in. A sync runs in two rounds. First, a "RequestVersion" call for a time window (optionally
 * listing the notifications already held) returns version records. Then the module/item ids taken
 * from those records are sent in a "RequestProxy" call that returns the full notification
 * elements. ExtractXmlNotification turns each returned element into a NotificationItem, and
 * "ConfirmProxy" sends back ids that have been handled. Failed calls that carry a server error
 * message are reported through ElteTo.ReportError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Xml.Linq;

using ElteTo.Model;
using ElteTo.Util;
using ElteTo.Extension;
using ElteTo.Properties;


namespace ElteTo.Service.SOAPConnector {
    public class SoapNotificationsService {
        /// <summary>
        /// Every request goes through this connector, and it is also copied onto each
        /// NotificationItem this class builds.
        /// </summary>
        public ObtaviaSoapConnector Connector { get; private set; }

        public SoapNotificationsService(ObtaviaSoapConnector connector) {
            Connector = connector;
        }

        /// <summary>
        /// Builds &lt;search from to&gt; and adds one &lt;notification version&gt;&lt;item mid
        /// iid/&gt;&lt;/notification&gt; per existing item; a null Version is sent as an empty
        /// string. Returns every descendant "notification" element of the response.
        /// </summary>
        public async Task<List<XElement>> RequestNotificationVersionsElement(DateTime from, DateTime to,
                                                           IEnumerable<NotificationItem> existItems = null) {
            try {
                // Not being logged in is an error here, whereas RequestNotificationsElement
                // quietly returns an empty list in the same case.
                if (!Connector.IsLogin) throw new ObtaviaException(ObtaviaException.ERROR_UNAUTHENTICATED);

                XElement items = new XElement("search");
                items.Add(new XAttribute("from", from.ToISO8601String()),
                          new XAttribute("to", to.ToISO8601String()));
                if (existItems != null)
                    foreach (var item in existItems)
                        items.Add(new XElement("notification",
                                               new XAttribute("version", item.Version ?? ""),
                                               new XElement("item",
                                                            new XAttribute("mid", item.ModuleID),
                                                            new XAttribute("iid", item.ItemID))));

                //レスポンスをXMLで取得
                var response = await Connector.Exec("notification", "RequestVersion", items, Connector.UserAgent);

                // An error is reported only when the failed response has a non-blank message.
                // Either way, a failure falls through to the empty list below.
                if (response.Succeeded)
                    //返答をリストで取得し渡す
                    return response.Result.Descendants("notification").ToList();
                else if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    ElteTo.ReportError(Connector, ObtaviaException.ERROR_NOTIFICATION_REQUEST_VERSION.GetHashCode().ToString(),
                                              Resources.MessageNotificationRequestVersionFailed,
                                              response.ErrorMessage, true);
                return Enumerable.Empty<XElement>().ToList();
            } catch (Exception) {
                // A bare throw rethrows the exception unchanged with its original stack trace, so
                // callers see the exception exactly as raised. The same applies to the other catch
                // blocks in this class.
                throw;
            }
        }

        /// <summary>
        /// Sends one &lt;item mid iid/&gt; per id in a "RequestProxy" call and returns the
        /// response's "proxy_item" descendants. An empty id sequence still sends an empty
        /// &lt;search&gt;.
        /// </summary>
        public async Task<List<XElement>> RequestNotificationsElement(IEnumerable<NotificationItemID> items) {
            try {
                if (!Connector.IsLogin) return new List<XElement>().ToList();

                //新規通知を要求
                var iElm = new XElement("search");
                // A deferred query such as the one RequestAllNotifications passes in is only
                // enumerated here, and only once the login check has passed.
                iElm.Add(from i in items
                         select new XElement("item",
                                             new XAttribute("mid", i.ModuleID),
                                             new XAttribute("iid", i.ItemID)));

                //レスポンスをXMLで取得
                var response = await Connector.Exec("notification", "RequestProxy", iElm, Connector.UserAgent);

                if (response.Succeeded)
                    return response.Result.Descendants("proxy_item").ToList();
                else if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                    ElteTo.ReportError(Connector,
                                              ObtaviaException.ERROR_NOTIFICATION_REQUEST_PROXY.GetHashCode().ToString(),
                                              Resources.MessageNotificationRequestProxyFailed,
                                              response.ErrorMessage, true);
                return new List<XElement>().ToList();
            } catch (Exception) {
                throw;
            }
        }

        public async Task<List<NotificationItem>> RequestNotifications(DateTime from, DateTime to) {
            try {
                // Uses the connector's logged-in user id as the id for RequestAllNotifications.
                return await RequestAllNotifications(from, to, Connector.LoginUserID);
            } catch (Exception) {
                throw;
            }
        }

        public async Task<List<NotificationItem>> RequestAllNotifications(DateTime from, DateTime to,
                                                                          string id) {
            try {
                // No existing items are passed, so the version request covers only the from/to
                // window.
                var updatedOn = await RequestNotificationVersionsElement(from, to);
                // Takes the first child node of each version record as its <item> element; records
                // without children are dropped by the null check.
                var items = from e in updatedOn
                            select (XElement)e.FirstNode
                            into i
                            where i != null
                            select new NotificationItemID { ModuleID = i.FirstAttributeValue("mid"), ItemID = i.FirstAttributeValue("iid") };

                var rawData = await RequestNotificationsElement(items);

                // The number of items matches the number of proxy elements, because elements that
                // fail to decode become empty items instead of being skipped.
                var notifies = ExtractXmlNotifications(rawData);
                return notifies;
            } catch (Exception) {
                throw;
            }
        }

        public async Task ConfirmNotification(NotificationItem item) {
            try {
                // Wraps the single item in a one-element list and uses the batch overload.
                await ConfirmNotification(new List<NotificationItem> { item });
            } catch (Exception) {
                throw;
            }
        }

        public async Task ConfirmNotification(IEnumerable<NotificationItem> items) {
            try {
                // The login check runs before the null check, so a null collection still throws
                // while logged out.
                if (!Connector.IsLogin) throw new ObtaviaException(ObtaviaException.ERROR_UNAUTHENTICATED);

                XElement iElm = new XElement("search");
                // A null collection returns without any request being sent. An empty collection
                // still sends an empty <search>.
                if (items == null) return;
                foreach (var i in items)
                    iElm.Add(new XElement("item",
                                          new XAttribute("mid", i.ModuleID),
                                          new XAttribute("iid", i.ItemID)));

                //レスポンスをXMLで取得
                var response = await Connector.Exec("notification", "ConfirmProxy", iElm, Connector.UserAgent);

                // Unlike the request methods, a failed confirm is reported even when the error
                // message is blank.
                if (!response.Succeeded)
                    ElteTo.ReportError(Connector, ObtaviaException.ERROR_NOTIFICATION_CONFIRM.GetHashCode().ToString(),
                                              Resources.MessageNotificationConfirmFailed,
                                              response.ErrorMessage, true);
            } catch (Exception) {
                throw;
            }
        }

        public List<NotificationItem> ExtractXmlNotifications(IEnumerable<XElement> elements) {
            // Maps elements one to one, in order, through ExtractXmlNotification.
            return elements.Select(ExtractXmlNotification).ToList();
        }

        private NotificationItem ExtractXmlNotification(XElement x) {
            try {
                DateTime rd;
                // TryParse leaves rd at DateTime.MinValue when "read" is missing or unparsable, so
                // ReadAt reads as MinValue in that case.
                var isReaded = DateTime.TryParse(x.FirstAttributeValue("read"), out rd);

                DateTime cd;
                // A missing or bad created_date or boolean flag also falls back to its default
                // value (MinValue or false) instead of throwing.
                DateTime.TryParse(x.FirstAttributeValue("created_date"), out cd);
                bool isH;
                bool.TryParse(x.FirstAttributeValue("is_history"), out isH);
                bool hasA;
                bool.TryParse(x.FirstAttributeValue("has_attachment"), out hasA);

                // Status comes from the element's "state" attribute, not from the version
                // operation. This is why the lookup in the last RequestNotifications is keyed by
                // whatever this state maps to.
                var item = new NotificationItem {
                    Connector = Connector,
                    ModuleID = x.FirstAttributeValue("mid"),
                    ItemID = x.FirstAttributeValue("iid"),
                    Status = VersionOpsFactory.FromState(x.FirstAttributeValue("state")),
                    IsHistory = isH,

                    Version = x.FirstAttributeValue("version"),
                    ReadAt = rd,
                    ReceiveAt = cd,
                    Subject = x.FirstAttributeValue("title").Replace('\n', ' ').Replace('\r', ' '),
                    SubjectUrl = x.FirstAttributeValue("title_url"),
                    SubjectIcon = x.FirstAttributeValue("title_icon"),
                    Abstract = x.FirstAttributeValue("body"),
                    Sender = x.FirstAttributeValue("sender_name"),
                    SenderID = x.FirstAttributeValue("sender_id"),
                    SenderUrl = x.FirstAttributeValue("sender_url"),
                    HasAttachment = hasA,
                };
                // CR and LF in the title each become a space, so "A\r\nB" ends up as "A  B" with
                // two spaces.
                return item;
            } catch (Exception) {
                ElteTo.ReportError(Connector, ObtaviaException.ERROR_NOTIFICATION.GetHashCode().ToString(),
                                          Resources.MessageNotificationDecodeFailed, x.ToString(), true);
                // Any exception while building the item is reported together with the element's
                // XML, and a default NotificationItem is returned in its place.
                return new NotificationItem();
            }
        }

        /// <summary>
        /// 通知を取得するメソッドです。
        /// </summary>
        /// <param name="from">取得開始時刻</param>
        /// <param name="to">取得終了時刻</param>
        /// <param name="existItems">現在表示中の通知</param>
        /// <returns>操作種別による通知リスト</returns>
        public async Task<ILookup<VersionOperation, NotificationItem>> RequestNotifications(DateTime from, DateTime to,
                                                        IEnumerable<NotificationItem> existItems) {
            try {
                // Passing existItems lets the server compare versions against what is already
                // shown.
                var updatedOn = await RequestNotificationVersionsElement(from, to, existItems);

                var updatedOnv = from e in updatedOn
                                 where e.FirstNode != null
                                 select new NotificationVersion {
                                     // The operation attribute is parsed case-insensitively, so
                                     // "add" matches VersionOperation.Add. An unknown value makes
                                     // Enum.Parse throw, which aborts the whole call.
                                     Operation = (VersionOperation)Enum.Parse(typeof(VersionOperation), e.FirstAttributeValue("operation"), true),
                                     NotificationID = new NotificationItemID {
                                         ModuleID = ((XElement)e.FirstNode).FirstAttributeValue("mid"),
                                         ItemID = ((XElement)e.FirstNode).FirstAttributeValue("iid")
                                     },
                                     Version = e.FirstAttributeValue("version")
                                 };

                // Looking up a key that is absent from an ILookup gives an empty sequence, so a
                // batch with no Add or no Modify records still works.
                var group = updatedOnv.ToLookup(i => i.Operation);
                // Only added and modified ids need full content. For example, two Add records and
                // one Modify record lead to three ids in a single RequestProxy call.
                var items = (from i in @group[VersionOperation.Add].Concat(@group[VersionOperation.Modify])
                             select i.NotificationID).ToList();

                var rawData = await RequestNotificationsElement(items);

                var newItems = ExtractXmlNotifications(rawData);
                // Removed notifications are not fetched. Each one becomes a dummy item built from
                // its id with VersionOperation.Remove.
                var removeItems = from i in @group[VersionOperation.Remove]
                                  select NotificationItem.CreateDummyNotificationItem(Connector, i.NotificationID, VersionOperation.Remove);

                // Fetched items and removal dummies are grouped together by their Status.
                var result = newItems.Concat(removeItems).ToLookup(n => n.Status);
                return result;
            } catch (Exception) {
                throw;
            }
        }
    }
}
