/*
 * Extends WebClient so each request it builds gets a per-instance timeout in milliseconds and has
 * keep-alive disabled. When a shared flag is set, the request also refuses IPv6 remote endpoints.
 */
using System.ComponentModel;
using System.Net;
using SplitMediaLabs.Xsplit.AddinFramework.Classes;


namespace Galnenor.ApiBase
{
    [DesignerCategory("Code")]
    public class TimedWebClient : WebClient
    {
        public int Timeout { get; set; }

        public TimedWebClient(int timeoutMillis)
        {
            Timeout = timeoutMillis;
        }

        protected override WebRequest GetWebRequest(System.Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
            {
                // Set on every request as it is created, so a later change to Timeout affects only
                // later requests.
                request.Timeout = Timeout;
                if (request is HttpWebRequest httpRequest)
                {
                    // Closes the connection after each request instead of reusing it.
                    httpRequest.KeepAlive = false;
                    if (StaticClass.UseIpV4Only)
                        httpRequest.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, retryCount) =>
                        {
                            // Throwing here stops the connection from binding to an IPv6 remote
                            // endpoint.
                            if (System.Net.Sockets.AddressFamily.InterNetworkV6 == remoteEndPoint.AddressFamily)
                                throw new System.InvalidOperationException("don't use ipv6");
                            // Returning null lets the runtime choose the local endpoint as usual.
                            return null;
                        };
                }
            }

            return request;
        }
    }
}
