/*
 * Declares a presenter whose job-progress values and programmer metrics list are plain settable
 * auto-properties, so fixed values can be filled in without a running job. Setting them raises no
 * change notification.
 */
using System;
using System.ServiceModel;
using System.Collections.ObjectModel;

using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverInterface.Programmer;
using AlbeRo.Viper.WpfPresenter.JobProgress;

namespace AlbeRo.Viper.WpfPresenter.DesignData
{
	[CLSCompliant(false)]
	public class MockJobProgressPresenter : JobProgressPresenter
	{
		public double PercentComplete {get;set;}
		public string Status { get; set; }
		public string DataProcessed { get; set; }
		public string OverallSpeed { get; set; }
		public TimeSpan Duration { get; set; }

		public ObservableCollection<ProgrammerMetricsPresenter> ProgrammerWithMetrics {get; set;}
	}
}
