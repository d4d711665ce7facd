/*
 * Fetches a URL's body as a byte array in one blocking call, sending fixed Accept and browser-like
 * User-Agent headers on a fresh client each time.
 */
using System.Net;
using System.Windows;

namespace TorbeNia
{
    internal class WebClientHelper
    {
        public static byte[] DownloadBytes(string url)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("Accept: text/html, application/xhtml+xml, */*");
                wc.Headers.Add("User-Agent: Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)");
                return wc.DownloadData(url);
            }
        }

    }
}
