/*
 * Rate-limits threat notifications by marshalling each request onto the application dispatcher,
 * queueing it, and opening an eight-second window on the first request. Within that window the
 * first three requests are shown as they arrive and later ones stay queued. When the timer ticks,
 * the queued items are grouped by kind and shown as one notification per kind. The queue, the
 * counter and the timer together hold the window state, and the tick resets it.
 */
using System.Collections.Concurrent;
using MELVINIX.Core.Model;
using MELVINIX.ThreatProtection.Enums;
using MELVINIX.ThreatProtection.Model;
using CyviNor.Helpers;
using CyviNor.Controls;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using UILib.Utils;
using MELVINIX.Assets;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;
using WindowState = System.Windows.WindowState;

namespace MELVINIX.Core.Modules.ThreatProtection.Service;

public class ThreatNotificationManager {
   private readonly ILogger _logger;

   private const int WindowDurationInSeconds = 8;
   /// <summary>
   /// The check below uses &lt;=, so counts 0, 1 and 2 pass, which allows three individual
   /// notifications per window.
   /// </summary>
   private const int MaxIndividualNotification = 2;
   private readonly DispatcherTimer _notificationWindowTimer = new();

   private readonly ConcurrentQueue<NotificationInfo<ThreatAction>> _notificationQueue = new();

   /// <summary>
   /// Counts the notifications shown individually in the open window; it is reset when a new window
   /// opens or when a window elapses with items still queued.
   /// </summary>
   private int _itemsInCurrentWindow;

   public ThreatNotificationManager(ILoggerProvider loggerProvider) {
      UILib.Utils.Guard.Requires.NotNull(loggerProvider, nameof(loggerProvider));

      this._logger = loggerProvider.CreateLogger("ThreatProtectionNotificationService");

      this._notificationWindowTimer.Interval = TimeSpan.FromSeconds(WindowDurationInSeconds);
      this._notificationWindowTimer.Tick += OnNotificationWindowElapsed;
   }

   /// <summary>
   /// Notifies when file threat detected.
   /// A maximum of 3 individual notifications is shown per notification window; the remaining ones are grouped by kind and shown when the window elapses.
   /// </summary>
   public async Task NotifyThreatAsync(NotificationInfo<ThreatAction> info) {
      // The queue, the counter and the timer are only changed from calls on the application
      // dispatcher.
      await Application.Current.Dispatcher.InvokeAsync(() => this.NotifyThreat(info));
   }

   private void NotifyThreat(NotificationInfo<ThreatAction> info) {
      this._notificationQueue.Enqueue(info);

      this._logger.LogDebug("NotifyThreat::QSize={size}", this._notificationQueue.Count);

      // A stopped timer means no window is open, so this request starts one with a fresh count.
      if (!this._notificationWindowTimer.IsEnabled) {
         this._itemsInCurrentWindow = 0;
         this._notificationWindowTimer.Start();
         this._logger.LogDebug("Started notification window...");
      }

      // While under the limit, the item just enqueued is dequeued straight away, so the queue only
      // keeps items past the limit until the tick.
      if (this._itemsInCurrentWindow <= MaxIndividualNotification && this._notificationQueue.TryDequeue(out var notification)) {
         this._itemsInCurrentWindow++;

         this.ShowNotification(notification);
      }
   }

   private void OnNotificationWindowElapsed(object? sender, EventArgs e) {
      this._logger.LogDebug("Notification window elapsed...");

      // The timer is not restarted here; the next request opens the next window.
      this._notificationWindowTimer.Stop();

      if (this._notificationQueue.Count == 0) {
         return;
      }

      // The pending items are snapshotted and the queue is cleared before grouping, so any request
      // handled after this point starts a fresh queue.
      NotificationInfo<ThreatAction>[] items = this._notificationQueue.ToArray();
      this._notificationQueue.Clear();
      this._itemsInCurrentWindow = 0;

      this.ShowGroupNotification(items);
   }

   private void ShowNotification(NotificationInfo<ThreatAction> info) {
      var func = info.IconType == ToolTipIcon.Error
         ? NotificationIcon.ShowError
         : (Action<string, string, Action>)NotificationIcon.ShowInfo;

      // When the notification is clicked, a minimized window is restored first and then the item's
      // own action runs.
      func(info.Title, info.Message, () => {
         if (ApplicationUIHelper.IsApplicationMinimized()) {
            WindowHelper.ShowWindow(WindowState.Normal);
         }

         info.Action?.Invoke();
      });

      this._logger.LogDebug("Show notification - {notification}", info);
   }

   private void ShowGroupNotification(NotificationInfo<ThreatAction>[] notifications) {
      var threatByGroup = notifications.GroupBy(item => item.Group);
      foreach (var threatGroup in threatByGroup) {
         var totalCount = threatGroup.Count();
         this._logger.LogInformation("Group notification - {group}={count}", threatGroup.Key, totalCount);

         // Kinds without a specific string fall back to the general blocked-file message.
         string? notificationTitleFormatString = (threatGroup.Key) switch {
            ThreatAction.Quarantine => Strings.MultipleMovedMaliciousFileToQuarantine,
            ThreatAction.BlockDownload => Strings.MultipleBlockedMaliciousFileDownload,
            _ => Strings.MultipleBlockedMaliciousFile
         };

         // A group of one is shown unchanged; for example, four quarantine items become one Info
         // notification whose message is formatted with 4 and which carries the first item's
         // action.
         var groupedInfo = totalCount <= 1
            ? threatGroup.First()
            : new NotificationInfo<ThreatAction> {
               IconType = ToolTipIcon.Info,
               Title = Strings.AppNameAlias,
               Message = string.Format(notificationTitleFormatString, totalCount),
               Action = threatGroup.First().Action
            };

         this.ShowNotification(groupedInfo);
      }
   }
}
