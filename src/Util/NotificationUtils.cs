using System;
using System.Linq;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Taldeno.Util
{
    public static class NotificationUtils
    {
        /// <summary>
        /// 21600 seconds is 6 hours, so a scheduled tile reverts that long after it is shown.
        /// </summary>
        private const int TileUpdateExpirationSeconds = 21600;
        /// <summary>
        /// One reminder per day for the next 5 days; reminders stop if the app isn't opened to
        /// reschedule.
        /// </summary>
        private const int ReminderQueueSize = 5;

        private static readonly ToastNotifier ToastNotifier = ToastNotificationManager.CreateToastNotifier();
        private static readonly TileUpdater TileUpdater = TileUpdateManager.CreateTileUpdaterForApplication();

        public static bool DebugReminders { get; set; } = false;

        /// <summary>
        /// The tag is the delivery date, which is how UnscheduleReminderForToday finds this day's
        /// toast and tile.
        /// </summary>
        public static void ScheduleReminder(string body, DateTimeOffset deliveryTime)
        {
            var dateString = GetDateString(deliveryTime);

            var toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);
            toastXml.GetElementsByTagName("text")[1].InnerText = body;

            ToastNotifier.AddToSchedule(new ScheduledToastNotification(toastXml, deliveryTime) { Tag = dateString });

            var tileXml = TileUpdateManager.GetTemplateContent(TileTemplateType.TileSquare150x150Text04);
            tileXml.GetElementsByTagName("text")[0].InnerText = body;

            // Add the tile Medium or Wide templates to maximize platform compatibility.
            // Different tile sizes can display the same Small tile template on the desktop (running on a PC)

            var mediumWideTemplateXml = TileUpdateManager.GetTemplateContent(TileTemplateType.TileWide310x150Text05);
            mediumWideTemplateXml.GetElementsByTagName("text")[0].InnerText = body;

            var binding = mediumWideTemplateXml.GetElementsByTagName("binding")[0];

            // The wide binding must be imported into tileXml's document before it can be appended
            // there.
            var importedNode = tileXml.ImportNode(binding, true);

            var s = tileXml.GetElementsByTagName("visual")[0];
            s.AppendChild(importedNode);

            TileUpdater.AddToSchedule(
                new ScheduledTileNotification(tileXml, deliveryTime)
                {
                    Tag = dateString,
                    ExpirationTime = deliveryTime.AddSeconds(TileUpdateExpirationSeconds)
                });
        }

        public static void UnscheduleReminderForToday()
        {
            // Tags compare only year, month and day in local time, so any reminder due today
            // matches regardless of hour.
            var today = GetDateString(DateTimeOffset.Now);
            var toastToRemove = ToastNotifier.GetScheduledToastNotifications().Where(t => t.Tag == today);

            // At most one toast and one tile are removed, which fits the single reminder per day
            // that ScheduleReminders sets.
            if (toastToRemove.Any())
            {
                ToastNotifier.RemoveFromSchedule(toastToRemove.First());
            }

            var tileToRemove = TileUpdater.GetScheduledTileNotifications().Where(t => t.Tag == today);

            if (tileToRemove.Any())
            {
                TileUpdater.RemoveFromSchedule(tileToRemove.First());
            }
        }

        public static void ScheduleReminders()
        {
            // Clearing first keeps repeated calls from stacking duplicate reminders on the same
            // days.
            UnscheduleReminders();
            // The OS doesn't allow dynamically updating tiles, so the only way to correctly
            // display the reminder badge number is to schedule a bunch of reminders now, and then
            // count off of them as they're delivered.
            for (var i = 0; i < ReminderQueueSize; i++)
            {
                // Debug mode fires every 5 seconds (5s, 10s, ... 25s) so the whole queue can be
                // watched quickly.
                var deliveryTime = DebugReminders ? DateTimeOffset.Now.AddSeconds(5 * (i + 1)) : DateTimeOffset.Now.AddDays(i + 1);
                ScheduleReminder(Utils.GetString("reminderMessage"), deliveryTime);
            }

            // Unschedule the notification for today if the goal is met today, even if the reminder
            // was already scheduled. This can happen when the app is backgrounded when the goal is met.
            if (!DebugReminders && DuoApp.User?.XpGoalMetToday == true)
            {
                UnscheduleReminderForToday();
            }
        }

        public static void UnscheduleReminders()
        {
            // Unschedule all
            foreach (var notification in ToastNotifier.GetScheduledToastNotifications())
            {
                ToastNotifier.RemoveFromSchedule(notification);
            }

            // Clear only resets the tile currently shown; scheduled tile updates still have to be
            // removed one by one below.
            TileUpdater.Clear();

            foreach (var notification in TileUpdater.GetScheduledTileNotifications())
            {
                TileUpdater.RemoveFromSchedule(notification);
            }
        }

        private static string GetDateString(DateTimeOffset time)
        {
            // Produces e.g. "2024-3_7" for 7 March; no zero padding, but the value is only
            // compared with itself, never parsed.
            return time.Year + "-" + time.Month + "_" + time.Day;
        }
    }
}
