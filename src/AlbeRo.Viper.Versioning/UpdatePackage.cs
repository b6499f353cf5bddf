using System.Xml.Serialization;

namespace AlbeRo.Viper.Versioning
{
    /// <summary>
    /// The description of an update package: the contents of the FirmwareVersion.xml or SystemVersion.xml
    /// it carries (and that the programmer keeps in /media/card/viper once installed), for example:
    /// <code>
    /// &lt;UpdatePackage&gt;
    ///   &lt;Type&gt;Firmware&lt;/Type&gt;
    ///   &lt;Version&gt;1.0.0.23&lt;/Version&gt;
    ///   &lt;SystemConstraint&gt;1.0.2.0&lt;/SystemConstraint&gt;
    ///   &lt;MainBoardVersion&gt;1.0&lt;/MainBoardVersion&gt;
    ///   &lt;InterposerVersion&gt;1.0&lt;/InterposerVersion&gt;
    ///   &lt;CacheModuleVersion&gt;1.0&lt;/CacheModuleVersion&gt;
    /// &lt;/UpdatePackage&gt;
    /// </code>
    /// </summary>
    [XmlRoot("UpdatePackage")]
    public class UpdatePackage
    {
        /// <summary>
        /// "Firmware" or "System".
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Version the package installs.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Lowest system version the package needs.
        /// </summary>
        public string SystemConstraint { get; set; }

        /// <summary>
        /// Lowest mainboard revision the package runs on.
        /// </summary>
        public string MainBoardVersion { get; set; }

        /// <summary>
        /// Lowest interposer revision the package runs on.
        /// </summary>
        public string InterposerVersion { get; set; }

        /// <summary>
        /// Lowest cache module revision the package runs on.
        /// </summary>
        public string CacheModuleVersion { get; set; }
    }
}
