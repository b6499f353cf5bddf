/*
 * Keeps the bound list of programmer presenters in step with an IProgrammerProvider store, and
 * carries out each programmer's actions over WCF or through ViperExecutor. The full constructor
 * loads every stored programmer, fills in display-only license data for simulators, and subscribes
 * each presenter's ProgrammerActionEvent to one handler that switches on the requested action.
 * AddProgrammer takes its input from the NewProgrammerIP and NewProgrammerName properties and
 * clears them when it is done, so callers such as SetSelectedProgrammers set both properties
 * first. The IDataErrorInfo indexer checks the IP field as it changes and switches IsEnabled and
 * the shared status text. All user-facing messages go to the owning JobRunnerPresenter's
 * StatusText and to the logger.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using System.Text;

using AlbeRo.Logger;
using AlbeRo.Viper.Data.Helpers;
using AlbeRo.Viper.ProgrammerCommunications.Client;
using AlbeRo.Viper.ProgrammerInterface.Data;
using AlbeRo.Viper.ProgrammerInterface.Data.Metrics;
using AlbeRo.Viper.ProgrammerInterface.Service;
using AlbeRo.Viper.ProgrammerInterface.Service.DataProvider;
using AlbeRo.Viper.UI.Service;
using Utils;

namespace AlbeRo.Viper.WpfPresenter
{
	/// <summary>
	/// Implements IDataErrorInfo so that WPF binding validation calls the indexer below whenever
	/// the NewProgrammerIP property is checked.
	/// </summary>
	public class ProgrammerListPresenter : PresenterBase, IDataErrorInfo
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fixed text shown in place of a device syslog when the programmer is a simulator; ShowLog
        /// receives it unchanged, without the header line that real logs get.
        /// </summary>
        private const string SimulatorLog = @"Simulated Log:

2001-01-01 18:00:13.2514|INFO|AlbeRo.Viper.LinuxHardware.LinuxHardwareDiscovery|Found distributer, using shared DMA DutData 
2001-01-01 18:00:13.9886|INFO|AlbeRo.Viper.LinuxHardware.LinuxHardwareDiscovery|No distributer found, using single DMA DutData 
2001-01-01 18:00:15.2080|INFO|ProgrammerService.Program|Server Started @ http://0.0.0.0:8080//Programmer 
2001-01-01 18:00:31.1813|INFO|AlbeRo.Viper.LinuxHardware.LinuxHardwareDiscovery|Found distributer, using shared DMA DutData 
2001-01-01 18:00:31.8761|INFO|AlbeRo.Viper.LinuxHardware.LinuxHardwareDiscovery|No distributer found, using single DMA DutData 
2001-01-01 18:00:32.8973|INFO|ProgrammerService.Program|Server Started @ http://0.0.0.0:8080//Programmer 
2001-01-01 18:01:14.2747|INFO|ProgrammerService.Program|Server Stopped 
2001-01-01 18:01:26.7174|INFO|AlbeRo.Viper.LinuxHardware.LinuxHardwareDiscovery|Found distributer, using shared DMA DutData 
2001-01-01 18:01:27.6712|INFO|AlbeRo.Viper.LinuxHardware.LinuxHardwareDiscovery|No distributer found, using single DMA DutData 
2001-01-01 18:01:29.1375|INFO|ProgrammerService.Program|Server Started @ http://0.0.0.0:8080//Programmer 
2001-01-01 18:02:22.5974|INFO|AlbeRo.Viper.Programmer.Simulator.NoFpgaConfiguration|FPGA programming request simulated 
2001-01-01 18:02:22.8597|INFO|AlbeRo.Viper.Programmer.ViperProgrammer|Algorithm:0: Samsung KLMCG8GE2A-A FBGA169 fBasic v1 Loaded 
2001-01-01 18:02:23.8339|INFO|AlbeRo.Viper.Programmer.ViperProgrammer|Starting Algorithm with duts: 1,2,4,5,6,7,8 disabled 
2001-01-01 18:02:24.0965|INFO|AlbeRo.Viper.Programmer.DriverExecutor|Dut 3: Algorithm Power Up 
2001-01-01 18:02:24.1016|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut 3: Running Operation:Sd.SdPowerUpOperation 
2001-01-01 18:02:24.1189|INFO|AlbeRo.Viper.Programmer.DriverExecutor|Dut 3: Running Algorithm Pre-Region Operations 
2001-01-01 18:02:24.1220|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut 3: Running Operation:Sd.EmmcInitOperation 
2001-01-01 18:02:25.2751|INFO|AlbeRo.Viper.Programmer.DriverExecutor|All drivers initalized 
2001-01-01 18:02:25.2841|INFO|AlbeRo.Viper.Programmer.DriverExecutor|Dut 3: Pre-Region Operations Complete Ready for Data 
2001-01-01 18:02:25.8655|DEBUG|AlbeRo.Viper.ProgrammerCommunications.Udp.UdpDataClient|Listening for server on port 9070 
2001-01-01 18:02:25.8772|DEBUG|AlbeRo.Viper.ProgrammerCommunications.Udp.UdpDataClient|Connected to Server 10.0.0.1:64300 
2001-01-01 18:02:26.0508|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:26.4993|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:30.1676|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:32.6690|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:34.6528|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:36.6642|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:38.4588|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:40.2926|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:43.2155|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:44.5651|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:45.9917|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:47.3059|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:48.7031|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:50.0411|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:51.4011|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:52.8111|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:54.1750|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:55.5728|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:56.8822|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:58.2712|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:02:59.6498|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:01.0196|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:02.3187|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:03.7085|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:05.1900|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:06.6676|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:08.1230|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:09.5091|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:11.0682|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:12.4648|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:13.8066|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:15.1825|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:16.6070|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:18.0686|DEBUG|AlbeRo.Viper.Programmer.DriverExecutor|Dut AlbeRo.Viper.Programmer.DriverExecutor+DriverThreadData: Running Produce SliceData Operation:Sd.SdReadOperation 
2001-01-01 18:03:21.8811|INFO|ProgrammerService.Program|Server Stopped ";

        #region Variables

	    #region Presenter Variables

        /// <summary>
        /// Owning presenter; its StatusText receives the messages written here, and AddProgrammer
        /// uses its UiDispatcher and its ProgrammerListPresenter to append new entries.
        /// </summary>
        private readonly JobRunnerPresenter appPresenter;

	    /// <summary>
	    /// Persistent store of programmer entries; adds, removes, renames and IP changes made here
	    /// are mirrored into it, so GetAllProgrammers returns them on the next load.
	    /// </summary>
	    private IProgrammerProvider programmerProvider;

	    #endregion

	    #region Utility Variables

        /// <summary>
        /// Change-notifying backing fields, so bound text boxes refresh when AddProgrammer or
        /// SetSelectedProgrammers writes or clears them.
        /// </summary>
        private ChangeNotifier<string> newProgrammerIP;
		private ChangeNotifier<string> newProgrammerName;

		#endregion Utility Variables

		#endregion Variables

		#region Public Properties

        /// <summary>
        /// Bound list of presenters, kept to one entry per IpAddress; the SingleOrDefault lookups
        /// below depend on this, since SingleOrDefault throws when two entries match.
        /// </summary>
        public ObservableCollection<SingleProgrammerPresenter> ProgrammerList { get; private set; }

        public string NewProgrammerIP
		{
			get { return newProgrammerIP.Value; }
			set { newProgrammerIP.Value = value; }
		}

		public string NewProgrammerName
		{
			get { return newProgrammerName.Value; }
			set { newProgrammerName.Value = value; }
		}
		 
		/// <summary>
		/// Recomputed by scanning the whole list on every read.
		/// </summary>
		public bool HasSelectedProgrammers
		{
			get
			{
				return ProgrammerList.Any(p => p.Selected);
			}
		}

		#endregion Public Properties

		/// <summary>
		/// Shared setup for both constructors; IsEnabled starts false so adding stays off until the
		/// indexer accepts an IP address.
		/// </summary>
		protected ProgrammerListPresenter()
		{
			IsEnabled = false;

			newProgrammerIP = new ChangeNotifier<string>(() => NewProgrammerIP, NotifyAction);
			newProgrammerName = new ChangeNotifier<string>(() => NewProgrammerName, NotifyAction);
			ProgrammerList = new ObservableCollection<SingleProgrammerPresenter>();
		}

		public ProgrammerListPresenter(JobRunnerPresenter appPresenter, IProgrammerProvider programmerProvider, 
			Action<string> logVisibility) : this()
		{
			this.appPresenter = appPresenter;
			this.programmerProvider = programmerProvider;
		    ShowLog = logVisibility;
			
			// Every stored programmer becomes a presenter that shares this list's ShowLog
			// callback, so log requests from any row reach the same view.
			foreach(var info in this.programmerProvider.GetAllProgrammers())
			{
				var presenter = new SingleProgrammerPresenter(info) {ShowLog = ShowLog};

				// Simulators get made-up serial, license date and status for display only; nothing
				// here is written back to the provider.
				if (presenter.IsSimulator)
				{
					// The simulator at the sim6 address shows a license that expired today, with
					// serial SIM600801 (the upper-cased address plus "00801"); every other
					// simulator shows a license expiring one month from today, with serial suffix
					// "004501".
					if (presenter.IpAddress == "sim6")
					{
						presenter.SerialNumber = presenter.IpAddress.ToUpper() + "00801";
						presenter.ApsDateStr = DateTime.Today.ToString("d MMM yyyy");
						presenter.LicenseStatus = "Expired!";
						presenter.LicenseExpired = true;
					}
					else
					{
						presenter.SerialNumber = presenter.IpAddress.ToUpper() + "004501";
						presenter.ApsDateStr = DateTime.Today.AddMonths(1).ToString("d MMM yyyy");
						presenter.LicenseStatus = "Expiring Soon!";
						presenter.LicenseExpired = false;
					}
				}

				// One handler serves every presenter; RemoveProgrammer unsubscribes it before it
				// drops the entry.
				presenter.ProgrammerActionEvent += ProgrammerActionEventHandler;
				ProgrammerList.Add(presenter);
			}
		}

        /// <summary>
        /// The list is copied with ToList before the loop; the call does nothing when the list is
        /// null.
        /// </summary>
        public void ClearSelectedProgrammers()
        {
            if (ProgrammerList != null) ProgrammerList.ToList().ForEach(p => p.Selected = false);
        }

        /// <summary>
        /// Takes entries separated by ';', each with fields separated by ','. For example
        /// "hostA,Lab,false,true" yields IP hostA, name Lab, selected false, simulator true.
        /// Shorter entries use the selected and simulator arguments as defaults. Any previous
        /// selection is cleared first.
        /// </summary>
        public void SetSelectedProgrammers(string selectedProgrammerIPs, bool selected = true, bool simulator = false)
        {
            ClearSelectedProgrammers();
            // RemoveEmptyEntries drops empty segments, such as the one after a trailing semicolon.
            var selectedIPs = selectedProgrammerIPs.Split(new []{';'}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var programmerIP in selectedIPs)
            {
                var parsed = programmerIP.Split(new[] {','});
                if(parsed.Length < 1)
                {
                    Logger.Debug("Empty programmer listing.");
                    continue;
                }
                var programmerIp = parsed[0];
                var tempSelected = selected;
                var tempSimulator = simulator;
                // Only an entry with exactly four fields overrides the defaults; bool.TryParse
                // writes false when the text doesn't parse, so an entry such as "hostA,Lab,yes,no"
                // ends up unselected and not a simulator.
                if (parsed.Length == 4)
                {
                    bool.TryParse(parsed[2], out tempSelected);
                    bool.TryParse(parsed[3], out tempSimulator);
                }
                // For a programmer already in the list only Selected changes; the name and
                // simulator fields of the entry are ignored.
                var thisProgrammer = ProgrammerList.SingleOrDefault(p => p.IpAddress.Equals(programmerIp));
                if (thisProgrammer != null)
                {
                    thisProgrammer.Selected = tempSelected;
                    continue;
                }
                else
                {
                    Logger.Debug("Attempting to add {0} to programmer list.", parsed[0]);
                    // AddProgrammer reads these two properties, so they must be set before the
                    // call; the name falls back to the IP when the entry has a single field.
                    NewProgrammerIP = parsed[0];
                    NewProgrammerName = parsed.Length < 2 ? NewProgrammerIP : parsed[1];
                    // The connectivity check is skipped for simulator entries. A null return,
                    // which happens only when the IP is empty, leaves nothing to select.
                    var programmer = AddProgrammer(!tempSimulator);
                    if (programmer == null) continue;
                    programmer.Selected = tempSelected;
                    // Saves the new selection state to the provider without changing the default
                    // status message.
                    UpdateProgrammer(programmer);
                    continue;
                }
            }
            // If the list is still empty after all entries are processed, one fixed default
            // programmer is added without a ping, so the view always has at least one row; that
            // row is not selected.
            if (ProgrammerList.Count == 0)
            {
                NewProgrammerIP = "10.0.0.10";
                NewProgrammerName = "10.0.0.10";
                AddProgrammer(false);
            }
        }

		/// <summary>
		/// Returns only selected programmers that are real devices; selected simulators are
		/// returned separately by GetSelectedSimulatorList.
		/// </summary>
		public Collection<ProgrammerInfoV1> GetSelectedProgrammerList()
		{
			var selectedIpList = new Collection<ProgrammerInfoV1>();
			foreach (var programmer in ProgrammerList)
				if (programmer.Selected && !programmer.IsSimulator)
					selectedIpList.Add(programmer.GetProgrammerInfo());
			return selectedIpList;
		}

		/// <summary>
		/// Builds the full selected list only to count it, so simulators are never counted.
		/// </summary>
		public int GetNumberSelectedProgrammerList()
		{
			return GetSelectedProgrammerList().Count;
		}

		public Collection<ProgrammerInfoV1> GetSelectedSimulatorList()
		{
			var selectedIpList = new Collection<ProgrammerInfoV1>();
			foreach (var programmer in ProgrammerList)
				if (programmer.Selected && programmer.IsSimulator)
					selectedIpList.Add(programmer.GetProgrammerInfo());
			return selectedIpList;
		}
		
		#region Method Helpers

		/// <summary>
		/// Returns null only when NewProgrammerIP is empty. When a programmer with the same IP is
		/// already listed, that presenter is returned and a status message is set; otherwise a new
		/// presenter is created, probed if required, shown and saved. Both input fields are cleared
		/// afterwards on every path except the empty-IP one.
		/// </summary>
		public SingleProgrammerPresenter AddProgrammer(bool checkConnectivity = true)
		{
			var programmer = new ProgrammerInfoV1 {IpAddress = NewProgrammerIP, Name = NewProgrammerName};

			SingleProgrammerPresenter presenter = null;
			if (string.IsNullOrEmpty(NewProgrammerIP))
			{
				Logger.Warn("AddProgrammer called with empty IP address.");
				return presenter;
			}

			// Duplicate check by exact, case-sensitive string comparison of IpAddress.
			presenter = ProgrammerList.SingleOrDefault(p => p.IpAddress.Equals(programmer.IpAddress));
			if (presenter != null)
			{
				appPresenter.StatusText = string.Format("Programmer {0} is already in the list", NewProgrammerIP);
			}
			else
			{
				presenter = new SingleProgrammerPresenter(programmer) { ShowLog = ShowLog };
				presenter.ProgrammerActionEvent += ProgrammerActionEventHandler;

				// Real programmers are probed only when checkConnectivity is true. The entry is
				// added on every outcome: with its reported state after a successful status call,
				// as "Unavailable" if the WCF call throws, or as "No Contact" if the ping fails or
				// returns no answer.
				if (!programmer.IsSimulator && checkConnectivity)
				{
					//test ping 
					var isAvailable = NetworkManager.CanPing(programmer.IpAddress);
					if (isAvailable.HasValue && isAvailable.Value)
					{
						// The service is always addressed on port 8080 at the /Programmer path,
						// which is the same form the action handler builds.
						var url = string.Format("http://{0}:8080/Programmer", programmer.IpAddress);
						var endpoint = new EndpointAddress(url);
						var clientFactory = new WcfProgrammerClient();
						var channel = clientFactory.Connect(endpoint);
						try
						{
							var programmerStatus = channel.GetProgrammerStatus(false, true);

							presenter.State = programmerStatus.GetProgrammerStateForDisplay();
							presenter.FirmwareVersion = channel.VersionWrapper.FirmwareVersion;
							presenter.SerialNumber = channel.VersionWrapper.SerialNumber;

							appPresenter.StatusText = string.Format("Programmer {0} added, contact successful", NewProgrammerIP);

							Logger.Debug(appPresenter.StatusText);
						}
						catch (Exception ex)
						{
							presenter.State = "Unavailable";
							appPresenter.StatusText = string.Format("Programmer {0} added; service unavailable.", NewProgrammerIP);
							Logger.WarnException(appPresenter.StatusText, ex);
						}
						finally
						{
							// The finally block closes the channel whether the status call
							// succeeded or threw.
							if (channel != null)
							{
								WcfHelper.Close(channel);
							}
						}
					}
					else
					{
						presenter.State = "No Contact";
						appPresenter.StatusText = string.Format("Programmer {0} added; no contact.", NewProgrammerIP);
						Logger.Warn(appPresenter.StatusText);
					}
				}
				else
				{
					appPresenter.StatusText = string.Format("Programmer {0} added.", NewProgrammerIP);
					Logger.Debug(appPresenter.StatusText);
				}
				// When the owner has a UiDispatcher, the add runs through it so CollectionChanged
				// is raised on the UI thread for the bound controls; without one the list is
				// changed directly. Both paths add to the list reached through appPresenter.
				if (appPresenter.UiDispatcher != null)
				{
					appPresenter.UiDispatcher.Invoke(
						new Action(() => appPresenter.ProgrammerListPresenter.ProgrammerList.Add(presenter)));
				}
				else
				{
					appPresenter.ProgrammerListPresenter.ProgrammerList.Add(presenter);
				}

				// Saved after the state, firmware and serial fields above are set, so the stored
				// info is whatever GetProgrammerInfo builds from the presenter at this point.
				programmerProvider.AddProgrammer(presenter.GetProgrammerInfo());
			}
			// Clearing notifies the bound fields; with an empty IP the indexer then turns
			// IsEnabled off, which disables adding until a new address is typed.
			NewProgrammerIP = NewProgrammerName = null;
			return presenter;
		}

		/// <summary>
		/// Takes object so it can be called with a view command parameter; anything other than a
		/// SingleProgrammerPresenter is logged and ignored.
		/// </summary>
		public void RemoveProgrammer(object data)
		{
			var presenter = data as SingleProgrammerPresenter;
			if (presenter == null)
			{
				Logger.Warn("RemoveProgrammer called with unexpected data.");
				return;
			}

			// Unsubscribing first means a removed presenter can no longer trigger actions on this
			// list.
			presenter.ProgrammerActionEvent -= ProgrammerActionEventHandler;

			programmerProvider.RemoveProgrammer(presenter.GetProgrammerInfo());

			appPresenter.StatusText = string.Format("Programmer {0} removed.", presenter.DisplayName);
			Logger.Debug(appPresenter.StatusText);

			// The list entry is removed last, after the provider has dropped it and the status
			// message is set.
			ProgrammerList.Remove(presenter);
		}

		/// <summary>
		/// Saves the presenter's current info to the provider; the rename path passes printStatus
		/// false so the status text stays unchanged.
		/// </summary>
		public void UpdateProgrammer(object data, bool printStatus = true)
		{
			var presenter = data as SingleProgrammerPresenter;
			if (presenter == null)
			{
				Logger.Warn("UpdateProgrammer called with unexpected data.");
				return;
			}

			programmerProvider.UpdateProgrammer(presenter.GetProgrammerInfo());

			if (!printStatus) return;
			appPresenter.StatusText = string.Format("Programmer {0} updated.", presenter.DisplayName);
			Logger.Debug(appPresenter.StatusText);
		}
		#endregion

		#region IDataErrorInfo members

		/// <summary>
		/// Always null: there is no object-level error, only the per-column check below.
		/// </summary>
		public string Error
		{
			get { return null; }
		}

		/// <summary>
		/// Validates only the NewProgrammerIP column and returns null for every other column. It
		/// also has side effects. An empty IP disables adding without a message; an invalid IP
		/// returns the validator's message to the binding, copies it into the status text and
		/// disables adding; a valid IP enables adding and clears the status text.
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				string result = null;
				if (columnName == "NewProgrammerIP")
				{
					if (!string.IsNullOrEmpty(NewProgrammerIP))
					{
						string errorMessage;
						// Validation is delegated to ProgrammerInfoV1.IsValid on an info object
						// that has only the IP set.
						var newProgrammer = new ProgrammerInfoV1 { IpAddress = NewProgrammerIP };
						if (newProgrammer.IsValid(out errorMessage) == false)
						{
							result = errorMessage;
							IsEnabled = false;
							appPresenter.StatusText = errorMessage;
						}
						else
						{
							IsEnabled = true;
							appPresenter.StatusText = string.Empty;
						}
					}
					else
					{
						IsEnabled = false;
					}
				}
				return result;
			}
		}

		#endregion IDataErrorInfo members

		/// <summary>
		/// Runs each presenter's requested action. Every action, including Reset, UpdateProperty
		/// and ShowLog, is skipped with a status message when Contactable returns false. Each WCF
		/// action opens its own channel and closes it on both success and failure.
		/// </summary>
		private void ProgrammerActionEventHandler(SingleProgrammerPresenter presenter, ProgrammerAction programmerAction)
		{
		    if (!presenter.Contactable())
		    {
		        appPresenter.StatusText = string.Format("Unreachable programmer, {0}; check network.", presenter.IpAddress);
		        Logger.Debug(appPresenter.StatusText);
		        return;
		    }
			IProgrammerClient clientFactory;
			EndpointAddress endpoint;
			IProgrammerService channel = null;
			switch (programmerAction)
			{
				// ActuateDown maps to OpenSockets on the service; a failure sets a status message
				// and logs the exception at debug level.
				case ProgrammerAction.ActuateDown:
                    try
                    {
                        clientFactory = new WcfProgrammerClient();
                        endpoint = new EndpointAddress(string.Format("http://{0}:8080/Programmer", presenter.IpAddress));
                        channel = clientFactory.Connect(endpoint);

                        channel.OpenSockets();

                        WcfHelper.Close(channel);
                    }
                    catch(Exception ex)
                    {
                        WcfHelper.Close(channel);
                        appPresenter.StatusText = "Unable to actuate down " + presenter.IpAddress + "; check logs.";
                        Logger.DebugException(appPresenter.StatusText, ex);
                    }
					break;
				// ActuateUp maps to CloseSockets, with the same failure handling as ActuateDown.
				case ProgrammerAction.ActuateUp:
                    try
                    {
                        clientFactory = new WcfProgrammerClient();
                        endpoint = new EndpointAddress(string.Format("http://{0}:8080/Programmer", presenter.IpAddress));
                        channel = clientFactory.Connect(endpoint);

                        channel.CloseSockets();

                        WcfHelper.Close(channel);
                    }
                    catch (Exception ex)
                    {
                        WcfHelper.Close(channel);
                        appPresenter.StatusText = "Unable to actuate up " + presenter.IpAddress + "; check logs.";
                        Logger.DebugException(appPresenter.StatusText, ex);
                    }
                    break;
                // A failure to blink is only logged; the status text stays unchanged.
                case ProgrammerAction.BlinkLEDs:
                    try
                    {
                        clientFactory = new WcfProgrammerClient();
                        endpoint = new EndpointAddress(string.Format("http://{0}:8080/Programmer", presenter.IpAddress));
                        channel = clientFactory.Connect(endpoint);

					    channel.BlinkLeds();

                        WcfHelper.Close(channel);
                    }
                    catch(Exception ex)
				    {
					    WcfHelper.Close(channel);
					    Logger.DebugException("Could not blink LEDs on " + presenter.IpAddress, ex);
				    }
				    break;
				// Reset runs only after the user confirms in the OK/Cancel dialog; a null or false
				// result cancels it, and an exception during the reset is only logged.
				case ProgrammerAction.Reset:
					var displayMessage = string.Format("Reset programmer {0}?", presenter.DisplayName);
					var result = UiActions.Execute(UiAction.ShowOkCancelDialog, displayMessage);
					var doReset = result != null && (bool) result;
					if (doReset)
					{
                        try
                        {
                            ViperExecutor.ResetProgrammer(presenter.IpAddress);
                        }
                        catch (Exception ex)
                        {
                            Logger.DebugException("Unable to reset programmer " + presenter.IpAddress, ex);
                        }
					}
					break;
				// Shows the properties dialog and loops while the result is Yes. A rejected IP
				// sets the presenter's StatusText and reopens the dialog, while every other path
				// leaves the loop with break.
				case ProgrammerAction.UpdateProperty:
					var presenterResult = UiActions.Execute(UiAction.ProgammerPropertiesDialog, presenter);
					while ((UiActionResult) presenterResult == UiActionResult.Yes)
					{
						// The name change is saved immediately, before the IP is checked, so a
						// later IP failure does not undo the rename.
						if(!presenter.NewName.Equals(presenter.Name))
						{
							Logger.Debug("Changing name of programmer from {0} to {1}",presenter.Name,presenter.NewName);
							presenter.Name = presenter.NewName;
							UpdateProgrammer(presenter, false);
						}
						// An empty or unchanged new IP ends the loop with only the rename applied.
						if(string.IsNullOrEmpty(presenter.NewIpAddress) 
						   || presenter.NewIpAddress.Equals(presenter.IpAddress)) 
						{
							Logger.Debug("No changes to IP address for programmer.");
							break;
						}
						try
						{
							// CanPing has three results. Null means the network did not respond,
							// so the change is abandoned. True means some device already answers
							// at the new address, so it is refused as in use. False means the
							// address is free.
							var isAvailable = NetworkManager.CanPing(presenter.NewIpAddress);
							if (!isAvailable.HasValue)
							{
								appPresenter.StatusText = "The network is unresponsive.";
								Logger.Debug(appPresenter.StatusText);
								break;
							}
							if (isAvailable.Value)
							{
								presenter.StatusText = "IP address already in use.";
								Logger.Debug(presenter.StatusText);
								presenterResult = UiActions.Execute(UiAction.ProgammerPropertiesDialog, presenter);
								continue;
							}
							// The new address is also refused when another list entry already uses
							// it, even if that device does not answer a ping.
							var thisProgrammer = ProgrammerList.SingleOrDefault(p => p.IpAddress.Equals(presenter.NewIpAddress));
							if (thisProgrammer != null)
							{
								presenter.StatusText = "IP address already in use.";
								presenterResult = UiActions.Execute(UiAction.ProgammerPropertiesDialog, presenter);
								continue;
							}
							Logger.Debug("Updating IP address on {0} from {1} to {2}", 
							             presenter.Name, presenter.IpAddress, presenter.NewIpAddress);
							// The order matters. The device IP is changed first, then the provider
							// entry is removed while GetProgrammerInfo still reports the old IP,
							// then the new IP is set and saved under the new key. Setting
							// IpAddress before the removal would make RemoveProgrammer look for
							// the new address.
							presenter.State = "Rebooting";
							ViperExecutor.ChangeProgrammerIp(presenter.IpAddress, presenter.NewIpAddress);
							programmerProvider.RemoveProgrammer(presenter.GetProgrammerInfo());
							presenter.IpAddress = presenter.NewIpAddress;
							// Clearing NewIpAddress and NewName means the next dialog opens with
							// no pending change.
							presenter.NewIpAddress = presenter.NewName = string.Empty;
							programmerProvider.AddProgrammer(presenter.GetProgrammerInfo());
						}
						catch (Exception ex)
						{
							appPresenter.StatusText = "Unable to change IP address; check logs.";
							Logger.DebugException(appPresenter.StatusText, ex);
						}
						// After one attempt, successful or caught, the loop ends.
						break;
					}
					break;
				// Simulators get the fixed log text. Real programmers have their syslog downloaded
				// into a temporary file, and the text returned by the stream's Tail helper is
				// shown under a header line.
				case ProgrammerAction.ShowLog:
					var programmerLog = new StringBuilder();
					programmerLog.AppendLine("For more logging information, select the programmer and go to Tools > Retrieve all logs\r\n\r\n");
					if (presenter.IsSimulator)
					{
						ShowLog(SimulatorLog);
						break;
					}
					// The temporary path is deleted in the finally block, on both success and
					// failure.
					var logPath = TempFileManager.GetTempFileName();
                    try
                    {
                        using (var fileStream = new System.IO.FileStream(logPath, System.IO.FileMode.OpenOrCreate))
                        {
                            ViperExecutor.ReadFile(presenter.IpAddress, "/media/card/dev/logs/syslog", fileStream);
                            // ReadFile writes into the open stream, and Tail then reads back from
                            // that same stream before it is disposed.
                            programmerLog.AppendLine(fileStream.Tail(1000));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Failed to get log from " + presenter.IpAddress, ex);
                        // On failure the header is dropped and only the two-line retry message is
                        // shown.
                        programmerLog.Clear();
                        programmerLog.AppendLine("Cannot contact programmer to retrieve log file");
                        programmerLog.AppendLine("Reboot programmer and try again");
                    }
                    finally
                    {
                        if (System.IO.File.Exists(logPath))
                            System.IO.File.Delete(logPath);
                    }
		    		// ShowLog is the callback passed to the constructor; it is called here for
		    		// real programmers after the temporary file is removed.
		    		ShowLog(programmerLog.ToString());
		    		break;
			}
		}
	}
}
