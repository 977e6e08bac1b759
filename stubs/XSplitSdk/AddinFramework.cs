// Stands in for the host's SDK (add-in framework): the members the plug-in calls, each doing the
// plain version of the host's work. The host itself, its browser and its help pages are not rebuilt.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using SplitMediaLabs.StreamingSdk;

namespace SplitMediaLabs.Xsplit.AddinFramework
{
    /// <summary>
    /// The host program as the plug-in sees it; the host hands it in.
    /// </summary>
    public interface IAddinHost
    {
        bool UseNewBWTest();
        void GetBWStats(ref long bytesPerSec, ref long lastSendBytesPerSec, ref long minSendBytesPerSec, ref long avgSendBytesPerSec);
    }

    public class ChannelPropsArgs
    {
        public ChannelPropsArgs(IAddinHost addinHost, Channel channel)
        {
            AddinHost = addinHost;
            Channel = channel;
        }

        public IAddinHost AddinHost { get; private set; }
        public Channel Channel { get; private set; }
        public IDictionary<string, int> Properties { get; } = new Dictionary<string, int>();

        public int GetIntegerProperty(string name)
        {
            int value;
            return Properties.TryGetValue(name, out value) ? value : 0;
        }
    }

    public static class Utils
    {
        public static string ToJson(this object obj)
        {
            return new JavaScriptSerializer().Serialize(obj);
        }

        public static T FromJson<T>(this string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }

        /// <summary>
        /// Sends the request and returns the reply's body; an error status throws a WebException.
        /// </summary>
        public static string GenerateHttpWebRequestResponse(string url, string body, string method, string contentType,
            CookieContainer cookies, IDictionary<string, string> headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method ?? "GET";
            request.CookieContainer = cookies;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers[header.Key] = header.Value;
            }
            if (body != null)
            {
                request.ContentType = contentType ?? "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            using (var response = request.GetResponse())
            {
                return Utility.GenerateStringFromStream(response.GetResponseStream());
            }
        }

        /// <summary>
        /// Stands in for the user's browser and the host's sign-in callback page: a link that the
        /// address setting serves on this machine is requested; when it redirects to the callback
        /// page, the redirect's parameters are posted as JSON to the port in its state, as the
        /// callback page does. Other links are written to the console.
        /// </summary>
        public static void OpenLinkInBrowser(string url)
        {
            var request = WebRequest.Create(url) as HttpWebRequest;
            if (request == null || !request.RequestUri.IsLoopback)
            {
                Console.WriteLine("Open in browser: " + url);
                return;
            }
            request.AllowAutoRedirect = false;
            new Thread(() =>
            {
                try
                {
                    string location;
                    using (var response = request.GetResponse())
                    {
                        location = response.Headers[HttpResponseHeader.Location];
                    }
                    if (location == null || !location.StartsWith(Classes.StaticClass.PluginAuthCallbackUrl))
                    {
                        Console.WriteLine("Open in browser: " + (location ?? url));
                        return;
                    }
                    var parameters = new Uri(location).Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(pair => pair.Split(new[] { '=' }, 2))
                        .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
                    var state = Encoding.UTF8.GetString(Convert.FromBase64String(parameters["state"])).FromJson<Dictionary<string, object>>();
                    using (var client = new WebClient())
                    {
                        client.UploadString("http://127.0.0.1:" + state["cbport"] + "/", parameters.ToJson());
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Browser: " + url + ": " + e.Message);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The host's help pages are not rebuilt: the link names the kind of failure.
        /// </summary>
        public static string GetBlogUrlForException(Exception ex)
        {
            return "https://www.example.com/help/" + ex.GetType().Name;
        }
    }

    /// <summary>
    /// The host's debug log; writing goes to System.Diagnostics.Trace.
    /// </summary>
    public static class Utility
    {
        public static void WriteToDebugView(string message, string category = null)
        {
            Trace.WriteLine(message, category);
        }

        public static void WriteException(Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }

        public static void LogException(this Exception ex, string message)
        {
            Trace.WriteLine(message + Environment.NewLine + ex);
        }

        public static string GenerateStringFromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// The host's window calls; there is no host window here.
    /// </summary>
    public class ScriptPluginDllHelper
    {
        public static ScriptPluginDllHelper Instance { get; } = new ScriptPluginDllHelper();

        public void CallXjsDllMethod(string method, List<string> args)
        {
        }
    }

    public delegate bool VerifyCertErrorHandler(string url, HttpWebRequest request, out bool usesFailoverAuth);

    public delegate void ShowCertErrorHandler(string message, string title, string icon);

    /// <summary>
    /// The host raises these on certificate errors.
    /// </summary>
    public static class OAuthBase
    {
        public static event VerifyCertErrorHandler VerifyCertErrorHandler2;
        public static event ShowCertErrorHandler ShowCertErrorHandler2;
    }
}

namespace SplitMediaLabs.Xsplit.AddinFramework.Classes
{
    public static class StaticClass
    {
        public static bool UseIpV4Only = false;

        /// <summary>
        /// The host's sign-in callback page.
        /// </summary>
        public static string PluginAuthCallbackUrl = "http://localhost/plugin-auth-callback";
    }

    public class XbcConfigTokenObject
    {
        public string token;
        public string username;
        public string storageId;
    }
}

namespace SplitMediaLabs.Xsplit.AddinFramework.Properties
{
    /// <summary>
    /// The host's images, as blank bitmaps: a new one on each read, since callers dispose them.
    /// </summary>
    public static class Resources
    {
        public static Bitmap button_bg
        {
            get { return new Bitmap(91, 21); }
        }

        public static Bitmap download
        {
            get { return new Bitmap(32, 32); }
        }
    }
}
