/*
 * Sorts programmer IPs into three lists by the outcome of an FPGA check: updateable, undetermined
 * and continue-with, each filled through AddOnce. Only undetermined programmers also get an
 * FpgaMismatch entry recording the expected and current FPGA, with a missing current value shown
 * as N/A. The expected and current arguments passed to the updateable and continue-with methods
 * are not stored.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Viper.Data.Helpers;

namespace AlbeRo.Viper.WpfPresenter.UIActions
{
    public class FpgaInformation
    {
        public List<FpgaMismatch> GroupedProgrammers { get; private set; }
        public List<string> ContinueWithProgrammers { get; private set; }
        public List<string> Undetermined { get; private set; }
        public List<string> Updateable { get; private set; }

        public FpgaInformation()
        {
            ContinueWithProgrammers = new List<string>();
            Undetermined = new List<string>();
            Updateable = new List<string>();
            GroupedProgrammers = new List<FpgaMismatch>();
        }

        public void AddToUpdateable(string programmerIp, string expected, string current)
        {
            Updateable.AddOnce(programmerIp);
        }
        public void AddToUndetermined(string programmerIp, string expected, string current = null)
        {
            Undetermined.AddOnce(programmerIp);
            // A null or empty current FPGA is stored as N/A.
            AddToGroupedProgrammers(new FpgaMismatch(string.IsNullOrEmpty(current) ? "N/A" : current, expected, programmerIp));
        }
        public void AddToContinueWith(string programmerIp, string expected)
        {
            ContinueWithProgrammers.AddOnce(programmerIp);
        }

        /// <summary>
        /// Keeps the first mismatch recorded for each programmer name and ignores later ones.
        /// Because a name is only added when absent, SingleOrDefault never sees duplicates from
        /// this method.
        /// </summary>
        private void AddToGroupedProgrammers(FpgaMismatch mismatch)
        {
            var existingEntry = GroupedProgrammers.SingleOrDefault(p => p.ProgrammerName.Equals(mismatch.ProgrammerName));
            if (existingEntry == null)
            {
                GroupedProgrammers.Add(mismatch);
            }
        }

    }
    /// <summary>
    /// Read-only from outside; all three values are fixed by the constructor.
    /// </summary>
    public class FpgaMismatch
    {
        public string CurrentFpga { get; private set; }
        public string ExpectedFpga { get; private set; }  
        public string ProgrammerName { get; private set; }
        public FpgaMismatch(string currentFpga, string expectedFpga, string programmerName)
        {
            CurrentFpga = currentFpga;
            ExpectedFpga = expectedFpga;
            ProgrammerName = programmerName;
        }
    }
}
