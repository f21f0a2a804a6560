/*
 * Contract for a server connection that owns an account, tracks login, busy and failure state
 * through property-change events, and fetches notifications and schedule events. Login gives a
 * task of success. The fetch methods return lookups keyed by VersionOperation, which split results
 * into added, modified and removed items and can take the caller's existing items for comparison.
 */
using System.ComponentModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using ElteTo.Model;
using ElteTo.Util;
using System.Collections.Generic;

namespace ElteTo.Service
{
    public interface IObtaviaConnector : INotifyPropertyChanged
    {
        IObtaviaAccount Account { get; }

        Task<bool>
            Login();

        void Logout();

        bool IsBusy { get; }

        bool IsLogin { get; }

        bool IsAuthFailed { get; }

        bool IsNetworkConnectionFailed { get; }

        string UserAgent { get; set; }

        DateTime NotificationLastUpdatedAt{ get; set; }

        Task<ILookup<VersionOperation, NotificationItem>>
            RequestNotification(IEnumerable<NotificationItem> existItems = null);

        /// <summary>
        /// This overload limits the notification fetch to the from-to range.
        /// </summary>
        Task<ILookup<VersionOperation, NotificationItem>>
            RequestNotification(DateTime from, DateTime to, IEnumerable<NotificationItem> existItems = null);

        Task<bool>
            RequestNotificationAsRead(NotificationItem item);
        bool NotificationCanConfirm(NotificationItem item);
        Task<bool>
            RequestMailAsRead(string mEID);

        Task<bool> 
            RequestReceiveMail();

        Task<ILookup<VersionOperation, ScheduleEvent>>
            RequestSchedule(DateTime from, DateTime to, IEnumerable<ScheduleEvent> existItems = null);

        Task<string>
            RequestBaseVersion();
    }
}
