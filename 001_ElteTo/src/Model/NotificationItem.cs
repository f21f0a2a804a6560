/*
 * Holds one notification as a connector returns it, and treats the ModuleID and ItemID pair as its
 * identity. ==, !=, Equals and GetHashCode all look only at that pair, so lists and hash sets
 * match a fresh copy against the one already held. IsContentUpdated builds on that identity to
 * tell a changed copy from an unchanged one. CreateDummyNotificationItem makes an ID-only item
 * that still equals the full one, which is enough to report a removal.
 */
using System;
using ElteTo.Service;

namespace ElteTo.Model
{
    /// <summary>
    /// 通知アイテム。モジュールIDとアイテムIDの組で同一の通知とみなす
    /// </summary>
    public class NotificationItem
    {
        /// <summary>
        /// 通知を取得した接続クラス
        /// </summary>
        public IObtaviaConnector Connector { get; set; }

        public string ModuleID { get; set; }
        public string ItemID { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// 同期の結果（追加・更新・削除）
        /// </summary>
        public VersionOperation Status { get; set; }

        public bool IsHistory { get; set; }
        public DateTime ReadAt { get; set; }
        public DateTime ReceiveAt { get; set; }
        public string Subject { get; set; }
        public string SubjectUrl { get; set; }
        public string SubjectIcon { get; set; }
        public string Abstract { get; set; }
        public string Sender { get; set; }
        public string SenderID { get; set; }
        public string SenderUrl { get; set; }
        public bool HasAttachment { get; set; }

        /// <summary>
        /// 削除通知用に、IDだけを持つ通知を作成する
        /// </summary>
        public static NotificationItem CreateDummyNotificationItem(IObtaviaConnector connector, NotificationItemID id, VersionOperation status)
        {
            // Every other field keeps its default (null strings, false, DateTime.MinValue),
            // because only the IDs matter when the item is compared.
            return new NotificationItem { Connector = connector, ModuleID = id.ModuleID, ItemID = id.ItemID, Status = status };
        }

        /// <summary>
        /// 同一の通知が別の内容で返ってきたかどうか
        /// </summary>
        public bool IsContentUpdated(NotificationItem other)
        {
            // True only when both items share the ID pair and at least one of the seven listed
            // fields differs; a change limited to SubjectIcon, SenderUrl, HasAttachment, IsHistory
            // or ReadAt counts as unchanged.
            return this == other &&
                !(Version == other.Version &&
                  Subject == other.Subject &&
                  SubjectUrl == other.SubjectUrl &&
                  Abstract == other.Abstract &&
                  Sender == other.Sender &&
                  SenderID == other.SenderID &&
                  ReceiveAt == other.ReceiveAt);
        }

        #region override
        public static bool operator ==(NotificationItem x, NotificationItem y)
        {
            // Handles two nulls, or the same instance on both sides, before any member is read.
            if (object.ReferenceEquals(x, y))
                return true;

            if (object.ReferenceEquals(x, null) || object.ReferenceEquals(y, null))
                return false;

            return x.ModuleID == y.ModuleID && x.ItemID == y.ItemID;
        }

        public static bool operator !=(NotificationItem x, NotificationItem y)
        {
            return !(x == y);
        }

        public override bool Equals(object obj)
        {
            return this == obj as NotificationItem;
        }

        public override int GetHashCode()
        {
            // The separator keeps apart pairs that would otherwise concatenate alike, e.g.
            // ("ab","c") gives "ab\nc" while ("a","bc") gives "a\nbc".
            return (ModuleID + "\n" + ItemID).GetHashCode();
        }
        #endregion
    }
}
