// Stand-in for the outside library HttpService (not in the repository, served by no registry): an
// HTTP GET through the framework's HttpWebRequest.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Windows;

namespace HttpService
{
    public class HttpAccess
    {
        /// <summary>
        /// The owner is the window for the real library's own dialogs; this stand-in shows none.
        /// </summary>
        public HttpAccess(Window owner)
        {
        }

        /// <summary>
        /// Sends a GET for the URL with the query values and headers, when given, and returns the
        /// response. An HTTP error status or a network failure throws a WebException.
        /// </summary>
        public HttpWebResponse HttpGetRequest(string url, NameValueCollection queries, string userAgent,
            NameValueCollection headers, bool allowAutoRedirect)
        {
            var builder = new StringBuilder(url);
            if (queries != null)
            {
                char separator = url.Contains("?") ? '&' : '?';
                foreach (string key in queries)
                {
                    builder.Append(separator).Append(Uri.EscapeDataString(key))
                        .Append('=').Append(Uri.EscapeDataString(queries[key]));
                    separator = '&';
                }
            }
            var request = (HttpWebRequest)WebRequest.Create(builder.ToString());
            request.Method = "GET";
            request.AllowAutoRedirect = allowAutoRedirect;
            if (!string.IsNullOrEmpty(userAgent))
            {
                request.UserAgent = userAgent;
            }
            if (headers != null)
            {
                request.Headers.Add(headers);
            }
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
