using System;
using System.Text;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Diagnostics page of the application: the host, the application version and the programmers in the list,
    /// as text that can be copied into a support request.
    /// </summary>
    public class DiagnosticsPresenter : PresenterBase
    {
        private readonly JobRunnerPresenter appPresenter;
        private ChangeNotifier<string> diagnosticsText;

        /// <summary>
        /// Creates the page of the given application.
        /// </summary>
        public DiagnosticsPresenter(JobRunnerPresenter appPresenter)
        {
            this.appPresenter = appPresenter;
            this.diagnosticsText = new ChangeNotifier<string>(() => this.DiagnosticsText, this.NotifyAction);
            this.DiagnosticsText = string.Empty;
        }

        /// <summary>
        /// The diagnostics as text; filled by <see cref="Refresh"/>.
        /// </summary>
        public string DiagnosticsText
        {
            get { return this.diagnosticsText.Value; }
            private set { this.diagnosticsText.Value = value; }
        }

        /// <summary>
        /// Collects the diagnostics again.
        /// </summary>
        public void Refresh()
        {
            var text = new StringBuilder();
            text.AppendFormat("Host: {0}", Environment.MachineName).AppendLine();
            text.AppendFormat("Operating system: {0}", Environment.OSVersion).AppendLine();
            text.AppendFormat("Runtime: {0}", Environment.Version).AppendLine();
            text.AppendFormat("Time: {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now).AppendLine();

            if (this.appPresenter != null)
            {
                try
                {
                    text.AppendFormat("Application version: {0}", this.appPresenter.VersionStr).AppendLine();
                }
                catch (Exception)
                {
                    text.AppendLine("Application version: unknown");
                }

                var list = this.appPresenter.ProgrammerListPresenter;
                if (list != null && list.ProgrammerList != null)
                {
                    text.AppendFormat("Programmers: {0}", list.ProgrammerList.Count).AppendLine();
                    foreach (var programmer in list.ProgrammerList)
                    {
                        text.AppendFormat(
                            "  {0} ({1}){2}: state {3}, firmware {4}, serial {5}{6}",
                            programmer.DisplayName,
                            programmer.IpAddress,
                            programmer.IsSimulator ? " simulator" : string.Empty,
                            programmer.State,
                            programmer.FirmwareVersion,
                            programmer.SerialNumber,
                            programmer.Selected ? ", selected" : string.Empty).AppendLine();
                    }
                }

                var notifications = this.appPresenter.NotificationPresenter;
                if (notifications != null)
                {
                    text.AppendFormat("Notifications: {0}", notifications.NotificationCount).AppendLine();
                    text.Append(notifications.GetAllNotificationsText());
                }
            }

            this.DiagnosticsText = text.ToString();
        }
    }
}
