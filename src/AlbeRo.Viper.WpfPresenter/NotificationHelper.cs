using System;
using AlbeRo.Logger;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// One notification raised through a <see cref="NotificationHelper"/>.
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the notification.
        /// </summary>
        public NotificationEventArgs(string title, string message, int errorCode, string source)
        {
            this.Title = title;
            this.Message = message;
            this.ErrorCode = errorCode;
            this.Source = source;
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
    }

    /// <summary>
    /// Lets code without a presenter (the job runner, background tasks) report errors to the user:
    /// each notification is raised as an event, which the application's NotificationPresenter shows.
    /// </summary>
    public class NotificationHelper
    {
        private static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised for each notification.
        /// </summary>
        public event EventHandler<NotificationEventArgs> NotificationRaised;

        /// <summary>
        /// Reports an error that comes from this host.
        /// </summary>
        public void Notify(string title, string message, int code)
        {
            // Without an explicit source, the notification is attributed to this machine.
            this.Notify(title, message, code, Environment.MachineName);
        }

        /// <summary>
        /// Reports an error that comes from the given source (e.g. a programmer's name).
        /// </summary>
        public void Notify(string title, string message, int code, string source)
        {
            // The notification is logged before it is raised, so it is recorded even with no
            // subscriber or a handler that throws.
            Logger.Warn("Notification {0} from {1}: {2} ({3})", title, source, message, code);

            // The local copy keeps an unsubscribe on another thread from nulling the delegate
            // between the check and the call.
            var handler = this.NotificationRaised;
            if (handler != null)
            {
                // Handlers run synchronously on the caller's thread. NotificationPresenter moves
                // the work to the view's thread itself.
                handler(this, new NotificationEventArgs(title, message, code, source));
            }
        }
    }
}
