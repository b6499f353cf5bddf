using System;
using System.Xml;

namespace AlbeRo.Viper.Security
{
    /// <summary>
    /// Checks the XML signature of an algorithm package's driver description.
    /// </summary>
    public class DSAXmlValidator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DSAXmlValidator"/> class.
        /// </summary>
        public DSAXmlValidator()
        {
        }

        /// <summary>
        /// Tells whether the document carries a valid signature.
        /// </summary>
        /// <param name="document">The signed document.</param>
        /// <returns>True when the signature is valid.</returns>
        public bool IsValid(XmlDocument document)
        {
            throw new NotImplementedException("Issue #4: DSAXmlValidator.IsValid");
        }
    }
}
