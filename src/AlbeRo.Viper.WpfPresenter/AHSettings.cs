using System;
using System.Runtime.Serialization;
using AlbeRo.Viper.Data;

namespace AlbeRo.Viper.WpfPresenter
{
	[DataContract]
	[Serializable]
	public class AHSettings : ICloneable
	{
		[DataContract]
		[Serializable]
		public enum ActionEnum
		{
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
				MarkingJob = MarkingJob,
				UseSerialNumberOnMarker = UseSerialNumberOnMarker

			};
		}
	}
}
