using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace AlbeRo.Viper.ProgrammerInterface.Data
{
    /// <summary>
    /// The contents of a licence held by a programmer (its controller) or by one of its boards (interposer,
    /// adapter). The programmer service hands a licence out as XML text (GetLicense, GetInterposerLicense,
    /// GetAdapterLicense), for example:
    /// <code>
    /// &lt;ControllerInfo&gt;
    ///   &lt;SerialNumber&gt;VP0045001&lt;/SerialNumber&gt;
    ///   &lt;Features&gt;VIPERPROGRAMMER&lt;/Features&gt;
    ///   &lt;IssueDate&gt;2024-01-15T00:00:00&lt;/IssueDate&gt;
    ///   &lt;ApsDate&gt;2025-01-15T00:00:00&lt;/ApsDate&gt;
    /// &lt;/ControllerInfo&gt;
    /// </code>
    /// Several features are separated by spaces. A programmer without a licence hands out an empty text.
    /// </summary>
    [XmlRoot("ControllerInfo")]
    public class ControllerInfo
    {
        #region Nested Types

        /// <summary>
        /// Features a licence enables.
        /// </summary>
        [Flags]
        public enum FeatureFlags
        {
            /// <summary>No feature.</summary>
            None = 0,

            /// <summary>The programmer may run version-controlled (archived) jobs.</summary>
            VIPERPROGRAMMER = 1,

            /// <summary>An interposer licence.</summary>
            INTERPOSER = 2,

            /// <summary>An adapter licence.</summary>
            ADAPTER = 4
        }

        #endregion Nested Types

        #region Properties

        /// <summary>
        /// Serial number of the licensed unit.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Features the licence enables.
        /// </summary>
        public FeatureFlags Features { get; set; }

        /// <summary>
        /// When the licence was issued.
        /// </summary>
        public DateTime IssueDate { get; set; }

        /// <summary>
        /// End of the annual programmer service (APS): algorithms released after it need a renewal.
        /// </summary>
        public DateTime ApsDate { get; set; }

        /// <summary>
        /// True for a programmer (controller) licence, false for an interposer or adapter licence.
        /// </summary>
        [XmlIgnore]
        public bool IsController { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Reads a licence. An empty text, or one that is not a licence, gives a licence with no features.
        /// </summary>
        /// <param name="license">The licence XML as the programmer service returns it.</param>
        /// <param name="isController">True for the programmer's own licence, false for a board's.</param>
        public static ControllerInfo Deserialize(string license, bool isController)
        {
            ControllerInfo result = null;
            // Null, empty or whitespace text skips parsing and gives the empty licence below.
            if (!string.IsNullOrWhiteSpace(license))
            {
                try
                {
                    // DTDs are ignored and there is no resolver, so reading a licence never
                    // fetches an outside resource.
                    using (var reader = XmlReader.Create(new StringReader(license), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                    {
                        // Malformed XML, a different root element or an unknown feature name
                        // surfaces as InvalidOperationException; space-separated names combine, so
                        // "VIPERPROGRAMMER INTERPOSER" gives 3.
                        result = (ControllerInfo)new XmlSerializer(typeof(ControllerInfo)).Deserialize(reader);
                    }
                }
                catch (InvalidOperationException)
                {
                    result = null;
                }
            }

            // The fallback has no features, a null serial number and DateTime.MinValue dates.
            result = result ?? new ControllerInfo { Features = FeatureFlags.None };
            // IsController is not part of the XML, so it always comes from the caller, also for
            // the fallback.
            result.IsController = isController;
            return result;
        }

        /// <summary>
        /// The licence as XML text, as the programmer service hands it out.
        /// </summary>
        public string Serialize()
        {
            var namespaces = new XmlSerializerNamespaces();
            // An empty prefix mapped to the empty namespace keeps the xsi and xsd declarations off
            // the root element, as in the sample.
            namespaces.Add(string.Empty, string.Empty);
            var text = new StringBuilder();
            // Without OmitXmlDeclaration, a writer over a StringBuilder would begin with an XML
            // declaration naming UTF-16.
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                new XmlSerializer(typeof(ControllerInfo)).Serialize(writer, this, namespaces);
            }

            return text.ToString();
        }

        /// <summary>
        /// The licence in readable lines: kind, serial number, features and dates.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            // The heading depends only on IsController, which the caller set in Deserialize.
            sb.AppendLine(this.IsController ? "Programmer license" : "Board license");
            sb.AppendLine(string.Format("  Serial number: {0}", this.SerialNumber));
            sb.AppendLine(string.Format("  Features: {0}", this.Features));
            // The month name follows the current culture, for example "15 Jan 2024".
            sb.AppendLine(string.Format("  Issue date: {0:d MMM yyyy}", this.IssueDate));
            sb.Append(string.Format("  APS date: {0:d MMM yyyy}", this.ApsDate));
            return sb.ToString();
        }

        #endregion Methods
    }
}
