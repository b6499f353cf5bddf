using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AlbeRo.Viper.Versioning
{
    /// <summary>
    /// The versions a programmer reports (IProgrammerService.VersionWrapper): software, FPGA, hardware
    /// revisions, serial number, cache size and licence date. The presenters only read it; the programmer
    /// service (or a simulator) fills it.
    /// </summary>
    [DataContract]
    public class ViperVersionProviderWrapper
    {
        /// <summary>
        /// This private list, not the FpgaIds property, is what gets serialized. Data contract
        /// deserialization runs no field initializers, so the list is null when the data has no
        /// FpgaIds member.
        /// </summary>
        [DataMember(Name = "FpgaIds")]
        private List<string> fpgaIds = new List<string>();

        #region Software

        /// <summary>
        /// Firmware (programmer application) version, e.g. "1.0.0.22".
        /// </summary>
        [DataMember]
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Lowest system version the installed firmware runs on.
        /// </summary>
        [DataMember]
        public string FirmwareSystemConstraint { get; set; }

        /// <summary>
        /// System software version.
        /// </summary>
        [DataMember]
        public string SystemVersion { get; set; }

        /// <summary>
        /// Algorithm build the firmware accepts (compared with an algorithm's build version).
        /// </summary>
        [DataMember]
        public string AlgorithmConstraint { get; set; }

        /// <summary>
        /// Id of the FPGA image loaded now; null when the programmer cannot tell.
        /// </summary>
        [DataMember]
        public string FpgaId { get; set; }

        /// <summary>
        /// Ids of the FPGA images the programmer can switch to.
        /// </summary>
        public IEnumerable<string> FpgaIds
        {
            // An empty list is created again when deserialization left the field null, so readers
            // never get null.
            get { return this.fpgaIds ?? (this.fpgaIds = new List<string>()); }
            // Null is stored as an empty list. Any other sequence is copied once with ToList, so
            // later changes to the caller's collection don't reach this object.
            set { this.fpgaIds = value == null ? new List<string>() : value.ToList(); }
        }

        #endregion Software

        #region Hardware

        /// <summary>
        /// Mainboard revision.
        /// </summary>
        [DataMember]
        public string MainBoardVersion { get; set; }

        /// <summary>
        /// Interposer revision.
        /// </summary>
        [DataMember]
        public string InterposerVersion { get; set; }

        /// <summary>
        /// Cache module revision.
        /// </summary>
        [DataMember]
        public string CacheModuleVersion { get; set; }

        /// <summary>
        /// Cache module capacity in MB.
        /// </summary>
        [DataMember]
        public ulong CacheCapacity { get; set; }

        #endregion Hardware

        #region Identity and licence

        /// <summary>
        /// Programmer serial number.
        /// </summary>
        [DataMember]
        public string SerialNumber { get; set; }

        /// <summary>
        /// End date of the programmer's annual programmer service (APS) licence.
        /// </summary>
        [DataMember]
        public DateTime ApsDate { get; set; }

        #endregion Identity and licence
    }
}
