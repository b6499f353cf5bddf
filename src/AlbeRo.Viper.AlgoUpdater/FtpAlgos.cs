using System;
using System.IO;
using System.Net;

namespace AlbeRo.Viper.AlgoUpdater
{
    /// <summary>
    /// An algorithm source served over ftp: the address of the served algorithm folder.
    /// </summary>
    public class FtpAlgos : WebAlgoSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FtpAlgos"/> class.
        /// </summary>
        /// <param name="url">The source's address.</param>
        /// <param name="user">The user name.</param>
        /// <param name="password">The password.</param>
        public FtpAlgos(string url, string user, string password)
            : base(url, user, password)
        {
        }

        /// <inheritdoc />
        protected override void Fetch(string relativePath, Action<Stream, long> read)
        {
            // The cast needs an ftp address; any other scheme makes WebRequest.Create return
            // another type, and the cast throws.
            var request = (FtpWebRequest)WebRequest.Create(this.FileUrl(relativePath));
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            // Binary mode delivers packages byte for byte, with no line-ending conversion.
            request.UseBinary = true;
            // Credentials are always sent here, even with an empty user name.
            request.Credentials = new NetworkCredential(this.User, this.Password);

            using (var response = (FtpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                // ContentLength is -1 when the server does not report a size; file progress then
                // stays 0.
                read(stream, response.ContentLength);
            }
        }
    }
}
