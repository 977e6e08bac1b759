// The address setting: GALNENOR_SERVICE_URL (e.g. http://127.0.0.1:8901/) points the plug-in's
// https://api.galnenor.io/ at the service stand-in on this machine, path and query kept.
using System;
using System.Net;

namespace GalnenorService
{
    public class ServiceAddress : IWebRequestCreate
    {
        public const string Variable = "GALNENOR_SERVICE_URL";
        private readonly Uri target;

        private ServiceAddress(Uri target)
        {
            this.target = target;
        }

        /// <summary>
        /// Registers the redirection when the variable is set.
        /// </summary>
        public static void Apply()
        {
            var address = Environment.GetEnvironmentVariable(Variable);
            if (!string.IsNullOrEmpty(address))
            {
                WebRequest.RegisterPrefix("https://api.galnenor.io/", new ServiceAddress(new Uri(address)));
            }
        }

        public WebRequest Create(Uri uri)
        {
            return WebRequest.CreateDefault(new Uri(target, uri.PathAndQuery));
        }
    }
}
