/*
 * Covers the small presenters without any programmer. The tests check how UiActions behaves with
 * no UI dispatcher, how FpgaInformation sorts programmers by FPGA state, DutMetricsPresenter's two
 * texts for each DutState, and AHPresenter's field validation. The attribute below makes all test
 * classes of the assembly run one at a time.
 */
using System.IO;
using System.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.WpfPresenter;
using AlbeRo.Viper.WpfPresenter.JobProgress;
using AlbeRo.Viper.WpfPresenter.UIActions;
using Xunit;

// The presenters share one process's state as the programs do (the temp folder that a save or an update cleans,
// the programmer index, UiActions): the test classes run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlbeRo.Viper.WpfPresenter.Tests
{
    /// <summary>
    /// The presenter base and the small presenters.
    /// </summary>
    public class PresenterTests
    {
        [Fact]
        public void UiActionWithoutDispatcherLogsAndReturnsNull()
        {
            // The handler would answer true, yet with no dispatcher set, Execute is expected to
            // return null and write a log line.
            UiActions.Set(UiAction.ShowOkCancelDialog, o => true);

            Assert.Null(UiActions.Execute(UiAction.ShowOkCancelDialog, "Reset?"));
            // Opening with FileShare.ReadWrite lets the test read the log while the logger keeps
            // the file open for writing.
            var log = DAIOLogManager.GetCurrentClassLogger().GetLogFiles().First(f => f.Exists);
            using (var reader = new StreamReader(new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("UI dispatcher not set", reader.ReadToEnd());
        }

        [Fact]
        public void FpgaInformationSortsProgrammersAndGroupsMismatches()
        {
            var info = new FpgaInformation();
            info.AddToContinueWith("127.0.0.2", "FPGA_A");
            info.AddToUpdateable("127.0.0.3", "FPGA_A", "FPGA_B");
            info.AddToUndetermined("127.0.0.4", "FPGA_A");
            info.AddToUndetermined("127.0.0.4", "FPGA_A", "FPGA_C");
            info.AddToUndetermined("127.0.0.5", "FPGA_A", "FPGA_C");

            Assert.Equal(new[] { "127.0.0.2" }, info.ContinueWithProgrammers);
            Assert.Equal(new[] { "127.0.0.3" }, info.Updateable);
            Assert.Equal(new[] { "127.0.0.4", "127.0.0.5" }, info.Undetermined);
            Assert.Equal(new[] { "N/A", "FPGA_C" }, info.GroupedProgrammers.Select(g => g.CurrentFpga));
        }

        [Theory]
        [InlineData(DutState.Idle, "Idle", "Available to be processed.")]
        [InlineData(DutState.ContinuityFailure, "ContinuityFailure", "Continuity Failure, socket can be processed again.")]
        [InlineData(DutState.Success, "Success", "Processing succeeded. Can be processed again.")]
        [InlineData(DutState.Failure, "Failure", "Failed while Processing or Verifying.")]
        [InlineData(DutState.Empty, "Empty", "EepromSocket is not populated.")]
        [InlineData(DutState.Overcurrent, "Overcurrent", "Overcurrent Condition, may be shorted.")]
        [InlineData(DutState.Unknown, "Unknown", "Unknown State.")]
        public void DutMetricsShowTheTextOfEachSocketState(DutState state, string status, string fullStatus)
        {
            // Each InlineData row pairs one DutState with its short Status and its FullStatus
            // text.
            var dut = new DutMetricsPresenter(3);

            dut.SetDutStatus(state);

            Assert.Equal(status, dut.Status);
            Assert.Equal(fullStatus, dut.FullStatus);
        }

        [Fact]
        public void AHPresenterEditsSettingsAndReportsAmountAndPackage()
        {
            var presenter = new AHPresenter();
            var package = Path.GetTempFileName();

            // An empty amount and a missing package file each give an indexer error and make
            // Validated() false. GetTempFileName creates a real empty file, so the second package
            // path exists.
            presenter.Amount = string.Empty;
            presenter.Package = package + ".missing";
            Assert.Contains("between 1 and", presenter["Amount"]);
            Assert.Equal("Job package not found; please specify a job package.", presenter["Package"]);
            Assert.False(presenter.Validated());

            presenter.Amount = "25";
            presenter.Package = package;
            presenter.SelectedActionIndex = (int)AHSettings.ActionEnum.PROG;
            Assert.Null(presenter["Amount"]);
            Assert.Null(presenter["Package"]);
            Assert.True(presenter.Validated());
            Assert.Equal("25", presenter.CurrentSettings.Amount);
            Assert.Equal(AHSettings.ActionEnum.PROG, presenter.CurrentSettings.Action);
            // The amount, the package and the action index write through to CurrentSettings and
            // mark the presenter dirty.
            Assert.True(presenter.IsDirty);
        }
    }
}
