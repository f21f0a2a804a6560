using System;
using System.Collections.Generic;

using ElteTo.Service;
using ElteTo.Model;
using ElteTo.Service.RESTConnector;

namespace ElteTo.Model
{
    /// <summary>
    /// Plain holder with no equality override, so two instances with the same IDs compare by
    /// reference.
    /// </summary>
    public class NotificationItemID
    {
        /// <summary>
        /// モジュールID
        /// </summary>
        public string ModuleID { get; set; }
        /// <summary>
        /// アイテムID
        /// </summary>
        public string ItemID { get; set; }
    }

    /// <summary>
    /// One entry of a version listing: which notification, its version string and the operation
    /// reported for it.
    /// </summary>
    public class NotificationVersion
    {
        /// <summary>
        /// アプリケーションのNotification識別ID
        /// </summary>
        public NotificationItemID NotificationID { get; set; }

        /// <summary>
        /// Notificationのバージョン
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 操作
        /// </summary>
        public VersionOperation Operation { get; set; }
    }

    /// <summary>
    /// Notificationバージョンの取得結果
    /// </summary>
    public class NotificationVersionsResult
    {
        /// <summary>
        /// Notificationバージョン(Read時)
        /// </summary>
        public IEnumerable<NotificationVersion> Versions { get; set; }
    }

}
