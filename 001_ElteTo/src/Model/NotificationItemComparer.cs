/*
 * Provides two IEqualityComparer implementations for NotificationItem that share the same null
 * handling and hashing but differ in what counts as equal. One uses the type's == operator, and
 * the other uses the item's IsContentUpdated check.
 */
using System.Collections.Generic;

using ElteTo.Service;

namespace ElteTo.Model
{
    /// <summary>
    /// Notification専用アイテム比較クラス
    /// </summary>
    public class NotificationItemComparer : IEqualityComparer<NotificationItem>
    {
        #region IEqualityComparer<NotificationItem> メンバー

        public bool Equals(NotificationItem x, NotificationItem y)
        {
            // The same reference, including two nulls, is equal; a single null is unequal.
            if (object.ReferenceEquals(x, y))
                return true;

            if (object.ReferenceEquals(x, null))
                return false;

            if (object.ReferenceEquals(y, null))
                return false;

            return x == y;
        }

        public int GetHashCode(NotificationItem item)
        {
            if (object.ReferenceEquals(item, null))
                return 0;

            // Items with a null ItemID all hash to 0 and share one bucket; otherwise the item's
            // own GetHashCode is used.
            if (object.ReferenceEquals(item.ItemID, null))
                return 0;

            return item.GetHashCode();
        }

        #endregion
    }

    
    /// <summary>
    /// Notification専用の内容更新比較クラス
    /// </summary>
    public class NotificationItemUpdateComparer : IEqualityComparer<NotificationItem>
    {
        public bool Equals(NotificationItem x, NotificationItem y)
        {
            if (object.ReferenceEquals(x, y))
                return true;

            if (object.ReferenceEquals(x, null))
                return false;

            if (object.ReferenceEquals(y, null))
                return false;

            // Equality here is whatever IsContentUpdated returns for x against y, and it is called
            // on x only.
            return x.IsContentUpdated(y);
        }

        public int GetHashCode(NotificationItem item)
        {
            if (object.ReferenceEquals(item, null))
                return 0;

            if (object.ReferenceEquals(item.ItemID, null))
                return 0;

            return item.GetHashCode();
        }
    }
}
