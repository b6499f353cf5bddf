using System;
using System.IO;
using System.Net;

namespace AlbeRo.Viper.AlgoUpdater
{
    /// <summary>
    /// An algorithm source served over http: the address of the served algorithm folder.
    /// </summary>
    public class HttpAlgos : WebAlgoSource
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpAlgos"/> class.
        /// </summary>
        /// <param name="url">The source's address.</param>
        /// <param name="user">The user name (none if empty).</param>
        /// <param name="password">The password.</param>
        public HttpAlgos(string url, string user, string password)
            : base(url, user, password)
        {
        }

        /// <inheritdoc />
        protected override void Fetch(string relativePath, Action<Stream, long> read)
        {
            // The cast needs an http or https address.
            var request = (HttpWebRequest)WebRequest.Create(this.FileUrl(relativePath));
            // An empty user name sends the request without credentials.
            if (!string.IsNullOrEmpty(this.User))
            {
                request.Credentials = new NetworkCredential(this.User, this.Password);
            }

            // An error status such as 404 makes GetResponse throw a WebException, so read never
            // receives an error page.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                // This is -1 when the response has no Content-Length, e.g. a chunked reply.
                read(stream, response.ContentLength);
            }
        }
    }
}
