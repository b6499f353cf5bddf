using System;

namespace AlbeRo.Viper.WpfPresenter.JobProgress
{
    /// <summary>
    /// Time and speed of one operation (or of the pre/post region operations) of a run on one programmer.
    /// </summary>
    public class OperationMetricsPresenter : PresenterBase
    {
        private ChangeNotifier<int> id;
        private ChangeNotifier<string> name;
        private ChangeNotifier<TimeSpan> timeSpent;
        private ChangeNotifier<string> speed;

        /// <summary>
        /// Creates an empty row; the values are given through an initializer.
        /// </summary>
        public OperationMetricsPresenter()
        {
            // The notifiers are created before any property is set, because every setter below
            // writes through them.
            this.id = new ChangeNotifier<int>(() => this.Id, this.NotifyAction);
            this.name = new ChangeNotifier<string>(() => this.Name, this.NotifyAction);
            this.timeSpent = new ChangeNotifier<TimeSpan>(() => this.TimeSpent, this.NotifyAction);
            this.speed = new ChangeNotifier<string>(() => this.Speed, this.NotifyAction);
            // Name and Speed start empty rather than null. Id stays 0, which the Operations setter
            // of ProgrammerMetricsPresenter reads as "not yet numbered" and replaces with the
            // row's position.
            this.Name = string.Empty;
            this.Speed = string.Empty;
        }

        /// <summary>
        /// Position of the operation in the programmer's operation list (1-based).
        /// </summary>
        public int Id
        {
            get { return this.id.Value; }
            set { this.id.Value = value; }
        }

        /// <summary>
        /// Name of the operation.
        /// </summary>
        public string Name
        {
            get { return this.name.Value; }
            set { this.name.Value = value; }
        }

        /// <summary>
        /// Time the operation took.
        /// </summary>
        public TimeSpan TimeSpent
        {
            get { return this.timeSpent.Value; }
            set { this.timeSpent.Value = value; }
        }

        /// <summary>
        /// Speed of the operation, for display ("1.5 MB/s").
        /// </summary>
        public string Speed
        {
            get { return this.speed.Value; }
            set { this.speed.Value = value; }
        }
    }
}
