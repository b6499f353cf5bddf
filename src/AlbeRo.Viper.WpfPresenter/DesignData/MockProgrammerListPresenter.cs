/*
 * Supplies a fixed list of four programmer presenters, each wrapping a ProgrammerInfoV1 with a
 * preset address and state. The list is built once in the constructor and exposed through
 * ProgrammerList for use as design-time data.
 */
using System.Collections.ObjectModel;
using AlbeRo.Viper.ProgrammerInterface.Data;

namespace AlbeRo.Viper.WpfPresenter.DesignData
{
    public class MockProgrammerListPresenter : ProgrammerListPresenter
    {
        public ObservableCollection<SingleProgrammerPresenter> ProgrammerList { get; set; }

        public MockProgrammerListPresenter()
        {
            ProgrammerList = new ObservableCollection<SingleProgrammerPresenter>();
            var p = new SingleProgrammerPresenter(new ProgrammerInfoV1 { IpAddress = "203.0.113.4", Name = "Rusty", State = "Idle"});
            ProgrammerList.Add(p);

            // The second entry sets no Name and is the only one marked Selected, so the list holds
            // both an unnamed and a selected programmer.
            p = new SingleProgrammerPresenter(new ProgrammerInfoV1 { IpAddress = "203.0.113.16", State = "Algorithm Loaded"});
            p.Selected = true;
            ProgrammerList.Add(p);

            p = new SingleProgrammerPresenter(new ProgrammerInfoV1 { Name = "The Flash Master", IpAddress = "203.0.113.216", State = "Running"});
            ProgrammerList.Add(p);

            p = new SingleProgrammerPresenter(new ProgrammerInfoV1 { Name = "Problem Child", IpAddress = "203.0.113.255", State = "Error"});
            ProgrammerList.Add(p);
        }
    }
}
