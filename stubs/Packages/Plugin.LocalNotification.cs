// Stand-in for the Plugin.LocalNotification package (not served here): a notification centre with no
// system tray. It keeps what was shown, so a caller can read it back.
namespace Plugin.LocalNotification
{
    public class NotificationRequest
    {
        public int NotificationId { get; set; }
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public int BadgeNumber { get; set; }
    }

    public interface INotificationService
    {
        Task<bool> AreNotificationsEnabled();
        Task<bool> RequestNotificationPermission();
        Task<bool> Show(NotificationRequest request);
    }

    public static class LocalNotificationCenter
    {
        public static LocalNotifications Current { get; } = new();
    }

    public class LocalNotifications : INotificationService
    {
        private readonly List<NotificationRequest> _shown = new();

        /// <summary>Granted once asked, as a user tapping "Allow" would.</summary>
        public bool Enabled { get; set; }

        public IReadOnlyList<NotificationRequest> Shown { get { lock (_shown) return _shown.ToArray(); } }

        public Task<bool> AreNotificationsEnabled() => Task.FromResult(Enabled);

        public Task<bool> RequestNotificationPermission()
        {
            Enabled = true;
            return Task.FromResult(true);
        }

        public Task<bool> Show(NotificationRequest request)
        {
            lock (_shown) _shown.Add(request);
            return Task.FromResult(true);
        }
    }

    public static class MauiAppBuilderExtensions
    {
        public static MauiAppBuilder UseLocalNotification(this MauiAppBuilder builder) => builder;
    }
}
