using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using ViperExceptions;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// One notification of the notification list.
    /// </summary>
    public class SingleNotificationPresenter : PresenterBase
    {
        /// <summary>
        /// Creates the notification, stamped with the current time.
        /// </summary>
        public SingleNotificationPresenter(string title, string message, int errorCode, string source)
        {
            // Null texts become empty, so bindings and ToString never see null.
            this.Title = title ?? string.Empty;
            this.Message = message ?? string.Empty;
            this.ErrorCode = errorCode;
            this.Source = source ?? string.Empty;
            // Local time, taken when the entry is created, after any move to the view's thread.
            this.Time = DateTime.Now;
        }

        /// <summary>
        /// Title of the notification.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Text of the notification.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Error code.
        /// </summary>
        public int ErrorCode { get; private set; }

        /// <summary>
        /// Who raised it (a programmer's name, or the host).
        /// </summary>
        public string Source { get; private set; }

        /// <summary>
        /// When it was raised.
        /// </summary>
        public DateTime Time { get; private set; }

        /// <summary>
        /// One line: [ title - message - code - source ].
        /// </summary>
        public override string ToString()
        {
            return string.Format("[ {0} - {1} - {2} - {3} ]", this.Title, this.Message, this.ErrorCode, this.Source);
        }
    }

    /// <summary>
    /// The notification (alerts) list of the application: errors from the presenters, the job runner and the programmers.
    /// </summary>
    public class NotificationPresenter : PresenterBase
    {
        #region Members

        private readonly object notificationsLock = new object();

        /// <summary>
        /// The dispatcher of the view the list is bound to (none under Mono or without a view).
        /// </summary>
        private readonly Dispatcher uiDispatcher;

        #endregion Members

        /// <summary>
        /// Creates the list of the application; it also shows what the application's NotificationHelper reports.
        /// </summary>
        public NotificationPresenter(JobRunnerPresenter appPresenter)
        {
            this.Notifications = new ObservableCollection<SingleNotificationPresenter>();
            // Without an app presenter there is no dispatcher, and notifications are inserted on
            // the calling thread.
            this.uiDispatcher = appPresenter == null ? null : appPresenter.UiDispatcher;

            if (appPresenter != null && appPresenter.NotificationHelper != null)
            {
                appPresenter.NotificationHelper.NotificationRaised += this.NotificationHelperNotificationRaised;
            }
        }

        #region Properties

        /// <summary>
        /// The notifications, newest first.
        /// </summary>
        public ObservableCollection<SingleNotificationPresenter> Notifications { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Adds a notification for an exception of the presenters or programmers.
        /// </summary>
        public void AddNewNotification(ViperException exception)
        {
            if (exception == null)
            {
                return;
            }

            // Falls back to the exception's own message when ErrorMessage is null or empty.
            var message = string.IsNullOrEmpty(exception.ErrorMessage) ? exception.Message : exception.ErrorMessage;
            this.AddNewNotification(exception.ErrorName, message, exception.ErrorCode, exception.ErrorFrom);
        }

        /// <summary>
        /// Adds a notification; from another thread, on the view's thread.
        /// </summary>
        public void AddNewNotification(string title, string message, int errorCode, string source)
        {
            // A collection bound to a view must be changed on its dispatcher's thread. CheckAccess
            // is false on any other thread.
            if (this.uiDispatcher != null && !this.uiDispatcher.CheckAccess())
            {
                // Invoke blocks the caller until the entry is added. The repeated call then passes
                // the check because it runs on the view's thread.
                this.uiDispatcher.Invoke(new Action(() => this.AddNewNotification(title, message, errorCode, source)));
                return;
            }

            // Without a dispatcher, calls can arrive from several threads at once, so the lock
            // serializes the inserts.
            lock (this.notificationsLock)
            {
                // Inserting at index 0 keeps the list newest first.
                this.Notifications.Insert(0, new SingleNotificationPresenter(title, message, errorCode, source));
            }
        }

        private void NotificationHelperNotificationRaised(object sender, NotificationEventArgs e)
        {
            this.AddNewNotification(e.Title, e.Message, e.ErrorCode, e.Source);
        }

        #endregion Methods
    }
}
