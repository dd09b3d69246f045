using System;
using System.Net;

namespace edcPlugins
{
    /// <summary>
    /// Network checks that the plug-ins make before they show a site.
    /// </summary>
    public static class HttpAPILayer
    {
        // A name that resolves means that there is a network, not that the site answers.
        public static bool IsConnectionAvailable(string sHost)
        {
            try
            {
                return Dns.GetHostAddresses(sHost).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The site is accessible when a request to it gets a successful answer.
        public static bool IsConnectionAccessible(string sHost)
        {
            try
            {
                WebRequest request = WebRequest.Create("https://" + sHost);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
