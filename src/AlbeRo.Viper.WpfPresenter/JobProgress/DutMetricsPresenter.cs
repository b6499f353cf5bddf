/*
 * Holds the display data for one device under test: its Id, a name derived from it, and a short
 * and a long status text. Each property reads and writes through its own ChangeNotifier built with
 * NotifyAction. SetDutStatus sets both status strings from a DutState at once.
 */
using System;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Logger;
using Utils;

namespace AlbeRo.Viper.WpfPresenter.JobProgress
{
    public class DutMetricsPresenter : PresenterBase
    {
        private ChangeNotifier<string> name;
        private ChangeNotifier<int> id;
        private ChangeNotifier<string> status;
        private ChangeNotifier<string> fullStatus;

        public DutMetricsPresenter(int id)
        {
            // The notifiers must exist before any property is set, because every setter below
            // writes straight into them; assigning Id first would dereference a null field.
            name = new ChangeNotifier<string>(() => Name, NotifyAction);
            this.id = new ChangeNotifier<int>(() => Id, NotifyAction);
            status = new ChangeNotifier<string>(() => Status, NotifyAction);
            fullStatus = new ChangeNotifier<string>(() => FullStatus, NotifyAction);

            Id = id;
            // Name is derived from the Id only here, so an id of 3 gives "DUT 3", and changing Id
            // later does not update it.
            Name = string.Format("DUT {0}", Id);
            // Every instance starts in the Idle state, so Status and FullStatus are set by the
            // time construction ends.
            SetDutStatus(DutState.Idle);
        }

        public string Name
        {
            get { return name.Value; }
            set { name.Value = value; }
        }

        public int Id
        {
            get { return id.Value; }
            set { id.Value = value; }
        }

        public string Status
        {
            get { return status.Value; }
            set { status.Value = value; }
        }

        public string FullStatus
        {
            get { return fullStatus.Value; }
            set { fullStatus.Value = value; }
        }

        /// <summary>
        /// Each case looks up the state's name by using its numeric value as an index into
        /// Enum.GetNames, which lists names in order of value. This gives the matching name only
        /// while DutState values run from 0 without gaps, and ElementAtOrDefault returns null for
        /// an index past the end.
        /// </summary>
        public void SetDutStatus(DutState dutState)
        {
            switch(dutState)
            {
                case DutState.Idle:
                    Status = Enum.GetNames(typeof(DutState)).ElementAtOrDefault((int)DutState.Idle);
                    FullStatus = "Available to be processed.";
                    break;
                case DutState.Busy:
                    Status = Enum.GetNames(typeof(DutState)).ElementAtOrDefault((int)DutState.Busy);
                    FullStatus = "Processing.";
                    break;
                case DutState.ContinuityFailure:
                    Status = Enum.GetNames(typeof(DutState)).ElementAtOrDefault((int)DutState.ContinuityFailure);
                    FullStatus = "Continuity Failure, socket can be processed again.";
                    break;
                case DutState.Success:
                    Status = Enum.GetNames(typeof(DutState)).ElementAtOrDefault((int)DutState.Success);
                    FullStatus = "Processing succeeded. Can be processed again.";
                    break;
                case DutState.Failure:
                    Status = Enum.GetNames(typeof(DutState)).ElementAtOrDefault((int)DutState.Failure);
                    FullStatus = "Failed while Processing or Verifying.";
                    break;
                case DutState.Empty:
                    Status = Enum.GetNames(typeof(DutState)).ElementAtOrDefault((int)DutState.Empty);
                    FullStatus = "EepromSocket is not populated.";
                    break;
                case DutState.DutNotMatching:
                    Status = Enum.GetNames(typeof(DutState)).ElementAtOrDefault((int)DutState.DutNotMatching);
                    FullStatus = "Unexpected device in socket. Rejected.";
                    break;
                case DutState.Overcurrent:
                    Status = Enum.GetNames(typeof(DutState)).ElementAtOrDefault((int)DutState.Overcurrent);
                    FullStatus = "Overcurrent Condition, may be shorted.";
                    break;
                // Any state not listed, including Unknown itself, shows the name of
                // DutState.Unknown and a generic description.
                default:
                    Status = Enum.GetNames(typeof(DutState)).ElementAtOrDefault((int)DutState.Unknown);
                    FullStatus = "Unknown State.";
                    break;
            }
        }
    }
}
