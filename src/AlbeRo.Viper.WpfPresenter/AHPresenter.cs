/*
 * Keeps the fields of an AH job form in step with an AHSettings object that callers read through
 * CurrentSettings. Each bindable property stores its value in a ChangeNotifier built with
 * NotifyAction, and most setters also copy the new value into CurrentSettings, so that object
 * follows each edit. Set loads an existing settings object by running the settings-backed setters.
 * Validated gives one pass/fail result, and the string indexer gives error text for Amount and
 * Package using the same two rules.
 */
using System;
using AlbeRo.Viper.Data;
using System.ComponentModel;
using AlbeRo.Viper.UI.Service;
using System.IO;
using System.Collections.ObjectModel;

namespace AlbeRo.Viper.WpfPresenter
{
	public class AHPresenter : PresenterBase, IDataErrorInfo
	{
		#region Members

		/// <summary>
		/// IsVisible, AH_AmountIsVisible and AhSessionLogLocation are view-only state: their
		/// setters never write into CurrentSettings.
		/// </summary>
		private ChangeNotifier<bool> isVisible;
		private ChangeNotifier<string> amount;
		private ChangeNotifier<bool> ah_AmountIsVisible;
		private ChangeNotifier<string> ahSessionLogLocation;
		private ChangeNotifier<int> selectedActionIndex;
		private ChangeNotifier<bool> useProgrammer;
		private ChangeNotifier<string> package;
		private ChangeNotifier<string> threeD;
		private ChangeNotifier<bool> useMarker;
		private ChangeNotifier<string> marker;
		private ChangeNotifier<bool> useSerialNumberOnMarker;

		#endregion //Members

		#region Constructors

		public AHPresenter()
		{
			amount = new ChangeNotifier<string>(() => this.Amount, NotifyAction);
			selectedActionIndex = new ChangeNotifier<int>(() => this.SelectedActionIndex, NotifyAction);
			useProgrammer = new ChangeNotifier<bool>(() => this.UseProgrammer, NotifyAction);
			package = new ChangeNotifier<string>(() => this.Package, NotifyAction);
			threeD = new ChangeNotifier<string>(() => this.ThreeD, NotifyAction);
			useMarker = new ChangeNotifier<bool>(() => this.UseMarker, NotifyAction);
			marker = new ChangeNotifier<string>(() => this.Marker, NotifyAction);
			useSerialNumberOnMarker = new ChangeNotifier<bool>(() => this.UseSerialNumberOnMarker, NotifyAction);
			isVisible = new ChangeNotifier<bool>(() => this.IsVisible, NotifyAction);
			ah_AmountIsVisible = new ChangeNotifier<bool>(() => this.AH_AmountIsVisible, NotifyAction);
			ahSessionLogLocation = new ChangeNotifier<string>(() => this.AhSessionLogLocation, NotifyAction);
			// This must be created before the assignments below, because the Amount, UseProgrammer
			// and Package setters write into CurrentSettings and would hit a null reference
			// otherwise.
			CurrentSettings = new AHSettings();

			// The default count fits in an int, so it passes the Amount rule. ThreeD, UseMarker,
			// Marker and SelectedActionIndex are not assigned here, so CurrentSettings keeps its
			// own defaults for them.
			Amount = "999999999";
			UseProgrammer = true;
			IsVisible = false;
			AH_AmountIsVisible = false;
			Package = string.Empty;
		}

		#endregion //Constructors

		#region Properties

		public AHSettings CurrentSettings { get; private set; }

		public bool IsVisible
		{
			get
			{
				return this.isVisible.Value;
			}
			set
			{
				this.isVisible.Value = value;
			}
		}

		public string Amount
		{
			get
			{
				return this.amount.Value;
			}
			set
			{
				this.amount.Value = value;
				this.CurrentSettings.Amount = this.amount.Value;
			}
		}

		public bool AH_AmountIsVisible
		{
			get
			{
				return this.ah_AmountIsVisible.Value;
			}
			set
			{
				this.ah_AmountIsVisible.Value = value;
			}
		}

		public string AhSessionLogLocation
		{
			get
			{
				return this.ahSessionLogLocation.Value;
			}
			set
			{
				this.ahSessionLogLocation.Value = value;
			}
		}

		public int SelectedActionIndex
		{
			get
			{
				return this.selectedActionIndex.Value;
			}
			set
			{
				// The index is cast straight to ActionEnum. This matches Actions, where position i
				// holds the name of value i; for example, index 4 is PROG.
				this.CurrentSettings.Action = (AHSettings.ActionEnum)value;
				this.selectedActionIndex.Value = value;
			}
		}

		public ObservableCollection<string> Actions
		{
			get
			{
				// Enum.GetValues orders by numeric value, not declaration order, so the list reads
				// DeviceHandling, DevicePlacement, Markings, Inspection, PROG, VERIFY. A new
				// collection is built on every read.
				var values = Enum.GetValues(typeof(AHSettings.ActionEnum));
				var actions = new ObservableCollection<string>();
				foreach (var a in values)
					actions.Add(a.ToString());

				return actions;
			}
		}

		public bool UseProgrammer
		{
			get
			{
				return this.useProgrammer.Value;
			}
			set
			{
				this.useProgrammer.Value = value;
				this.CurrentSettings.UseProgrammer = this.useProgrammer.Value;
			}
		}

		public string Package
		{
			get
			{
				return this.package.Value;
			}
			set
			{
				this.package.Value = value;
				this.CurrentSettings.Package = this.package.Value;
			}
		}

		public string ThreeD
		{
			get
			{
				return this.threeD.Value;
			}
			set
			{
				this.threeD.Value = value;
				CurrentSettings.UVimPartFile = this.threeD.Value;
			}
		}

		public bool UseMarker
		{
			get
			{
				return this.useMarker.Value;
			}
			set
			{
				this.useMarker.Value = value;
				this.CurrentSettings.UseMarker = this.useMarker.Value;
			}
		}

		public string Marker
		{
			get
			{
				return this.marker.Value;
			}
			set
			{
				this.marker.Value = value;
				this.CurrentSettings.MarkingJob = this.marker.Value;
			}
		}

		public bool UseSerialNumberOnMarker
		{
			get
			{
				return this.useSerialNumberOnMarker.Value;
			}
			set
			{
				this.useSerialNumberOnMarker.Value = value;
				this.CurrentSettings.UseSerialNumberOnMarker = this.useSerialNumberOnMarker.Value;
			}
		}

		#endregion //Properties

		#region Methods

		public void Set(AHSettings settings)
		{
			// This is assigned first so the setters below write into the incoming object rather
			// than the previous one. Each setter then writes back the value it just read from that
			// object.
			CurrentSettings = settings;
			Amount = settings.Amount;
			SelectedActionIndex = (int)settings.Action;
			UseProgrammer = settings.UseProgrammer;
			Package = settings.Package;
			ThreeD = settings.UVimPartFile;
			UseMarker = settings.UseMarker;
			Marker = settings.MarkingJob;
			UseSerialNumberOnMarker = settings.UseSerialNumberOnMarker;
		}

		public bool Validated()
		{
			int amount;
			// TryParse fails on non-numbers and on anything above Int32.MaxValue, so "abc" and
			// "3000000000" fail, and "0" fails the lower bound.
			if (!int.TryParse(this.Amount, out amount) || amount < 1)
				return false;

			// Package must name a file that exists when this runs.
			if (string.IsNullOrEmpty(Package) || File.Exists(Package) == false)
				return false;

			return true;
		}

		/// <summary>
		/// Returns an error message for Amount or Package, or null when that field is valid or when
		/// any other property name is given.
		/// </summary>
		public string this[string columnName]
		{
			get
			{
				string result = null;
				switch (columnName)
				{
					case "Amount":
						int amount;
						if (!int.TryParse(Amount, out amount) || amount < 1)
							result = string.Format("Please enter a value between 1 and {0}", Int32.MaxValue);
						break;
					case "Package":
						if (string.IsNullOrEmpty(Package))
						{
							result = "Please specify a job package.";
						}
						else if (File.Exists(Package) == false)
						{
							result = "Job package not found; please specify a job package.";
						}
						break;
				}

				return result;
			}
		}

		/// <summary>
		/// An empty string means no object-level error; errors are reported per field through the
		/// indexer.
		/// </summary>
		public string Error
		{
			get { return string.Empty; }
		}

		#endregion //Methods
	}
}
