using System;
using System.Linq;

namespace AlbeRo.Viper.AlgoUpdater
{
    /// <summary>
    /// An algorithm source served at an address (http or ftp), with an optional login.
    /// </summary>
    public abstract class WebAlgoSource : RemoteAlgoSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WebAlgoSource"/> class.
        /// </summary>
        /// <param name="url">The source's address.</param>
        /// <param name="user">The user name.</param>
        /// <param name="password">The password.</param>
        protected WebAlgoSource(string url, string user, string password)
        {
            this.Url = url;
            this.User = user;
            this.Password = password;
        }

        /// <summary>
        /// Gets the source's address.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string User { get; private set; }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// The address of a file of the source.
        /// </summary>
        /// <param name="relativePath">The file's path in the source, with '/'.</param>
        protected string FileUrl(string relativePath)
        {
            // Trailing slashes are trimmed so exactly one '/' joins the parts. Each segment is
            // escaped, but '/' is kept, e.g. "AdapterInfo/a b.xml" becomes
            // "AdapterInfo/a%20b.xml". A '\' is escaped as %5C and is not a separator.
            return this.Url.TrimEnd('/') + "/" + string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString));
        }
    }
}
