/*
 * Wraps one IMemoryRegion for display by copying its name, size, slice, blank-state, sub-range,
 * image and offset values into change-notifying properties. The public constructor fills those
 * properties from the region. Settings and Ranges start empty and are filled from outside.
 * UpdateSettingsSummary then turns Settings into short summary text and an error count.
 * GetMemoryRegion and Operations hand back the wrapped region and its live operations list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Data.Helpers;

namespace AlbeRo.Viper.WpfPresenter
{
	[CLSCompliant(false)]
	public class SingleMemoryRegionPresenter : PresenterBase
	{
		private IMemoryRegion region;

		private ChangeNotifier<string> name;
		private ChangeNotifier<long> byteLength;
		private ChangeNotifier<string> size;
		private ChangeNotifier<long> slicesize;

		private ChangeNotifier<byte> blankstate;
		private ChangeNotifier<long> subregionminsize;
		private ChangeNotifier<bool> singleimage;
		private ChangeNotifier<long> memorymapoffset;

		private ChangeNotifier<string> keyRegionSettings;
		private ChangeNotifier<int> numRegionSettingsError;
		private ChangeNotifier<string> regionSettingsError;

		/// <summary>
		/// Only reachable through this() from the public constructor. It creates the notifiers
		/// before any property is assigned, creates empty collections, and starts the presenter
		/// disabled.
		/// </summary>
		private SingleMemoryRegionPresenter() {
			name = new ChangeNotifier<string>(() => Name, NotifyAction);
			byteLength = new ChangeNotifier<long>(() => ByteLength, NotifyAction);
			size = new ChangeNotifier<string>(() => Size, NotifyAction);
			slicesize = new ChangeNotifier<long>(() => SliceSize, NotifyAction);
			blankstate = new ChangeNotifier<byte>(() => BlankState, NotifyAction);
			subregionminsize = new ChangeNotifier<long>(() => MinSubRegionSize, NotifyAction);
			singleimage = new ChangeNotifier<bool>(() => SingleImage, NotifyAction);
			memorymapoffset = new ChangeNotifier<long>(() => MemoryMapOffset, NotifyAction);
            keyRegionSettings = new ChangeNotifier<string>(() => KeyRegionSettings, NotifyAction);
            numRegionSettingsError = new ChangeNotifier<int>(() => NumRegionSettingsError, NotifyAction);
            regionSettingsError = new ChangeNotifier<string>(() => RegionSettingsError, NotifyAction);

			Settings = new ObservableCollection<SingleDriverInputPresenter>();
			Ranges = new ObservableCollection<SingleMemoryRangePresenter>();
			IsEnabled = false;
		}
		/// <summary>
		/// The region is read at once, so it must not be null. Later changes to the region are not
		/// copied back into these properties.
		/// </summary>
		public SingleMemoryRegionPresenter(IMemoryRegion region) : this() {
			this.region = region;

			Name = this.region.Name;
			ByteLength = this.region.ByteLength;
			SliceSize = this.region.SliceSizeBytes;
			BlankState = this.region.BlankState;
			MinSubRegionSize = this.region.SubRangeMinSize;
			SingleImage = this.region.SingleImagePerRegion;
			MemoryMapOffset = this.region.MemoryMapOffset;
		}

		#region ------ Presentation Properties ------

		public string Name {
			get { return name.Value; }
			set { name.Value = value; }
		}
		public long ByteLength {
			get { return byteLength.Value; }
			set {
				// Size has a private setter and is only refreshed here, so it always matches
				// ByteLength. It is formatted by the ToFileSize extension.
				byteLength.Value = value;
				Size = value.ToFileSize();
			} }
		public string Size {
			get { return size.Value; }
			private set {size.Value = value; }
		}
		public long SliceSize {
			get { return slicesize.Value; }
			private set { slicesize.Value = value; }
		}
		public byte BlankState{
			get { return blankstate.Value;}
			private set { blankstate.Value = value; }
		}
		public long MinSubRegionSize {
			get { return subregionminsize.Value; }
			private set { subregionminsize.Value = value; }
		}
		public bool SingleImage {
			get {  return singleimage.Value;}
			private set { singleimage.Value = value; }
		}
		public long MemoryMapOffset {
			get { return memorymapoffset.Value;}
			private set { memorymapoffset.Value = value;}
		}
        /// <summary>
        /// This property and the two error properties below are set only by UpdateSettingsSummary.
        /// They stay at their defaults until it runs.
        /// </summary>
        public String KeyRegionSettings
        {
            get { return keyRegionSettings.Value; }
            private set { keyRegionSettings.Value = value; }
        }
        public int NumRegionSettingsError
        {
            get { return numRegionSettingsError.Value; }
            private set { numRegionSettingsError.Value = value; }
        }
        public String RegionSettingsError
        {
            get { return regionSettingsError.Value; }
            private set { regionSettingsError.Value = value; }
        }
		#endregion
		#region ------ Public ------ 
		/// <summary>
		/// Reads the region on every call instead of keeping a copy, so callers see and change the
		/// region's own list.
		/// </summary>
		public IList<ISliceOperation> Operations { get { return region.Operations; } }
        public ObservableCollection<SingleDriverInputPresenter> Settings { get; private set; }
        public ObservableCollection<SingleMemoryRangePresenter> Ranges { get; private set; }
		#endregion

		#region ------ Public ------
	
		/// <summary>
		/// Should be called after Settings changes, since nothing here recomputes it automatically.
		/// One setting named Speed with value 3 gives "Speed=3". Four settings give "4 settings".
		/// An empty list gives "none".
		/// </summary>
		public void UpdateSettingsSummary () {
            int numSettings = Settings.Count;
            
            if (numSettings == 1)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}={1}", Settings[0].Name, Settings[0].InputValue.ToString());
                KeyRegionSettings = sb.ToString();

            } else if (numSettings == 0) {
                KeyRegionSettings = "none";
            } else if (numSettings > 1) {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0} settings", numSettings);
                KeyRegionSettings = sb.ToString();
            }
            
            // HasError is counted across all settings. For example, 2 failing settings give
            // NumRegionSettingsError 2 and the text ", 2 errors", which starts with a comma and
            // space. With no settings, only RegionSettingsError is cleared.
            if (numSettings > 0)
			{
				int numErrors = 0;
				foreach (var settingPresenter in Settings) {
					if (settingPresenter.HasError) { numErrors++; }
				}
				StringBuilder sb = new StringBuilder();
                sb.AppendFormat(", {0} errors", numErrors);

				NumRegionSettingsError = numErrors;
				RegionSettingsError = sb.ToString();
			} else {
                RegionSettingsError = string.Empty;
            }

		}

		/// <summary>
		/// Returns the same instance that was passed to the constructor.
		/// </summary>
		public IMemoryRegion GetMemoryRegion() {
			return region;
		}
		
		#endregion
	}
}
