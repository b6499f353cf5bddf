using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace AlbeRo.Viper.Security
{
    /// <summary>
    /// Checks the XML signature of an algorithm package's driver description: one enveloped signature over
    /// the whole document, made with the DSA key carried in the signature's KeyInfo.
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
        /// <param name="document">The signed document (loaded with PreserveWhitespace).</param>
        /// <returns>True when the signature is valid.</returns>
        public bool IsValid(XmlDocument document)
        {
            if (document == null || document.DocumentElement == null)
            {
                return false;
            }

            var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            // Exactly one Signature element is accepted, and it must sit directly under the root
            // element. A second signature, or one nested deeper, fails the check instead of one of
            // them being picked.
            if (signatures.Count != 1 || signatures[0].ParentNode != document.DocumentElement)
            {
                return false;
            }

            var signedXml = new SignedXml(document);
            try
            {
                signedXml.LoadXml((XmlElement)signatures[0]);
                // Only a single reference with an empty URI is accepted, and an empty URI covers
                // the whole document. A reference to part of the document would leave the rest
                // unchecked.
                if (signedXml.SignedInfo.References.Count != 1
                    || ((Reference)signedXml.SignedInfo.References[0]).Uri != string.Empty)
                {
                    return false;
                }

                AsymmetricAlgorithm key;
                // The signature is checked with the key carried in its own KeyInfo, and that key
                // must also be a DSA key.
                return signedXml.CheckSignatureReturningKey(out key) && key is DSA;
            }
            catch (CryptographicException)
            {
                // A malformed signature element gives false rather than an exception.
                return false;
            }
        }
    }
}
