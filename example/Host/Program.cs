// The short example that does the host's part: lists the output, opens its channel properties
// dialog, prints the saved channel, starts a stream through the plug-in's StreamAuth and stops it.
using System;
using System.Windows.Forms;
using Galnenor;
using GalnenorService;
using SplitMediaLabs.StreamingSdk;
using SplitMediaLabs.Xsplit.AddinFramework;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Answers the plug-in's bandwidth questions with fixed behaviour: UseNewBWTest is always
        /// true, and GetBWStats leaves all four counters as the caller passed them.
        /// </summary>
        private class ExampleHost : IAddinHost
        {
            public bool UseNewBWTest()
            {
                return true;
            }

            public void GetBWStats(ref long bytesPerSec, ref long lastSendBytesPerSec, ref long minSendBytesPerSec, ref long avgSendBytesPerSec)
            {
            }
        }

        [STAThread]
        public static void Main()
        {
            // Runs before any request. When GALNENOR_SERVICE_URL is set, every later request to
            // the service's API address goes to that address instead.
            ServiceAddress.Apply();
            // This instance is only read for its service id and disposed at once. The dialog below
            // uses a separate instance bound to the channel.
            using (var listed = new GalnenorProps())
            {
                Console.WriteLine("Output: {0} ({1})", GalnenorProps.MenuName, listed._serviceId);
            }

            // The channel starts with an empty Name, which the form's OnLoad takes as adding a new
            // channel.
            var channel = new Channel();
            var props = new GalnenorProps(new ChannelPropsArgs(new ExampleHost(), channel));
            // Any result but OK ends the program before a stream is tried.
            if (props.ShowDialog() != DialogResult.OK)
            {
                Console.WriteLine("Cancelled: nothing saved.");
                return;
            }
            Console.WriteLine("Saved channel: {0}; service type {1}; RTMP URL {2}; stream name {3}; SRT server URL {4}",
                channel.Name, channel.ServiceType, channel.RtmpUrl, channel.StreamName, channel.ServerUrl);

            var args = new StartStreamArgs(channel);
            // Success comes back as a bool. On failure the reason is read from args.Exception,
            // which can be null, hence the null-conditional access.
            if (props.StreamAuth.GetRtmp(args))
            {
                Console.WriteLine("Streaming to {0} with stream name {1}", args.RtmpUrl, args.StreamName);
            }
            else
            {
                Console.WriteLine("Stream start failed: {0}", args.Exception?.Message);
            }
            // Stop is called whether or not the start succeeded.
            props.StreamAuth.OnBefogalneNorStop(args);
            Console.WriteLine("Stream stopped.");
        }
    }
}
