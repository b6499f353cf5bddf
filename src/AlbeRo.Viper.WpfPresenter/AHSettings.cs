/*
 * Holds one AH job's settings as a data-contract serializable object, which AHPresenter fills
 * field by field and Clone copies into a separate instance.
 */
using System;
using System.Runtime.Serialization;
using AlbeRo.Viper.Data;

namespace AlbeRo.Viper.WpfPresenter
{
	[DataContract]
	[Serializable]
	public class AHSettings : ICloneable
	{
		/// <summary>
		/// PROG and VERIFY are pinned to 4 and 5, and DeviceHandling restarts at 0, so
		/// DevicePlacement, Markings and Inspection take 1, 2 and 3.
		/// </summary>
		[DataContract]
		[Serializable]
		public enum ActionEnum
		{
			// The AH700 job file's actions: "Programmierung" and "NUR VERIFY" (AH700Launcher.CreateJobIni).
			[EnumMember]
			PROG = 4,
			[EnumMember]
			VERIFY = 5,
			[EnumMember]
			DeviceHandling = 0,
			[EnumMember]
			DevicePlacement,
			[EnumMember]
			Markings,
			[EnumMember]
			Inspection
		}

		[DataMember]
		public string Amount { get; set; }
		[DataMember]
		public ActionEnum Action { get; set; }
		[DataMember]
		public bool UseProgrammer { get; set; }
		[DataMember]
		public string Package { get; set; }
		[DataMember]
		public string UVimPartFile { get; set; }
		[DataMember]
		public bool UseMarker { get; set; }
		[DataMember]
		public string MarkingJob { get; set; }
		[DataMember]
		public bool UseSerialNumberOnMarker { get; set; }
		/// <summary>
		/// This defaults to true on construction. AHPresenter neither exposes nor writes it.
		/// </summary>
		[DataMember]
		public bool NetSerialUsed { get; set; } = true;

		/// <summary>
		/// Copies every member into a new instance. All members are strings, bools or the enum, so
		/// the copy shares no mutable state with the original.
		/// </summary>
		public object Clone()
		{
			return new AHSettings()
			{
				Amount = Amount,
				Action = Action,
				UseProgrammer = UseProgrammer,
				UVimPartFile = UVimPartFile,
				Package = Package,
				UseMarker = UseMarker,
				NetSerialUsed = NetSerialUsed,
				MarkingJob = MarkingJob,
				UseSerialNumberOnMarker = UseSerialNumberOnMarker

			};
		}
	}
}
