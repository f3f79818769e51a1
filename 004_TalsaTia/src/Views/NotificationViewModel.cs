using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SolvaVan.DAL;
using TalsaTia.Models;
using TalsaTia.ViewModels;
using Xamarin.Forms;

namespace TalsaTia.Views
{
    /// <summary>
    /// The notifications inbox shared by every NotificationsView: the stored notifications, newest
    /// first. A tap marks one as read and opens what it points to (an issue or a link).
    /// </summary>
    public class NotificationViewModel : ViewModelBase
    {
        public static NotificationViewModel Instance { get; } = new NotificationViewModel();

        bool _isNotificationsVisible;
        public bool IsNotificationsVisible
        {
            get => _isNotificationsVisible;
            set => SetProperty(ref _isNotificationsVisible, value);
        }

        public ObservableCollection<NotificationItem> Notifications { get; } = new ObservableCollection<NotificationItem>();

        public bool HasNewNotifications => Notifications.Any(n => n.Notification.is_new);

        public ICommand NotificationTapped { get; }

        private NotificationViewModel()
        {
            NotificationTapped = new Command<NotificationItem>(OnNotificationTapped);
        }

        /// <summary>
        /// Reads the inbox again from the local database.
        /// </summary>
        public void ReloadNotifications()
        {
            Notifications.Clear();
            foreach (var n in MainRepository.Notifications.ToList().OrderByDescending(n => n.published_date))
                Notifications.Add(new NotificationItem(n));
            RaiseNotificationsOnPropertyChanged();
        }

        public void RaiseNotificationsOnPropertyChanged()
        {
            OnPropertyChanged(nameof(Notifications));
            OnPropertyChanged(nameof(HasNewNotifications));
        }

        /// <summary>
        /// A tapped push notification, the newest row, opens on the Home tab what it names, as a tap on its row does.
        /// </summary>
        public async void OnRecentNotificationTapped()
        {
            await AppShell.GotoToHome();
            OnNotificationTapped(Notifications.FirstOrDefault());
        }

        private void OnNotificationTapped(NotificationItem item)
        {
            if (item == null)
                return;

            item.Notification.is_new = false;
            MainRepository._DB.Update(item.Notification);
            // A notification that came from the server is marked read there too.
            if (item.Notification.remote_notification_id > 0)
                System.Threading.Tasks.Task.Run(() => TalsaTia.APIClient.Api.Instance.MarkNotificationRead(item.Notification.remote_notification_id));
            IsNotificationsVisible = false;
            ReloadNotifications();

            var issue = item.Notification.issue_id == null ? null
                : StorageLibrary.Issues.FirstOrDefault(i => i.IssueNumber == item.Notification.issue_id);
            if (issue != null)
            {
                IssuePage.InitPage(issue);
                AppShell.Goto<IssuePage>();
            }
            else if (item.Notification.url?.StartsWith("http") == true)
            {
                WebPage.Show(item.Notification.url, item.TypeAsStr);
            }
        }
    }

    /// <summary>
    /// One row of the inbox, as NotificationsView shows it.
    /// </summary>
    public class NotificationItem
    {
        public MainRepository.LocalNotification Notification { get; }

        public NotificationItem(MainRepository.LocalNotification notification)
        {
            Notification = notification;
        }

        public string Text => Notification.text;

        public string TypeAsStr
        {
            get
            {
                switch (Notification.type)
                {
                    case "new_issue": return "New Issue";
                    case "bonus": return "Bonus";
                    default: return "Update";
                }
            }
        }

        public string PublishedDateAsStr => Notification.published_date?.ToString("d MMMM yyyy") ?? "";

        public string Icon
        {
            get
            {
                switch (Notification.type)
                {
                    case "new_issue": return "notification_issue";
                    case "bonus": return "notification_bonus";
                    default: return "notificaiton_update";
                }
            }
        }

        /// <summary>
        /// Unread rows are tinted.
        /// </summary>
        public Color BackgroundColor => Notification.is_new ? Color.FromHex("#EEF4F7") : Color.White;

        public Color HeaderColor => Notification.type == "new_issue" ? Color.FromHex("#5694AE") : Color.FromHex("#F09C2D");
    }
}
